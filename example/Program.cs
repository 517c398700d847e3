using System;
using System.Drawing;
using System.Drawing.Imaging;
using CryptoQrUtilities.Cryption;

namespace CryptoQrUtilities.Example
{
    // Seals the text given as the first argument into an encrypted QrMessage, writes its QR as a PNG
    // to the file given as the second, reads that file back and prints the decrypted text.
    public static class Program
    {
        public static void Main(string[] args)
        {
            const string containerName = "CryptoQrUtilities.Example";
            CryptedEnvelope.CreateRsaPersistentKeyContainer(containerName);
            using (var qr = new QrMessage(args[0], containerName).SerializeIntoQr())
            {
                qr.Save(args[1], ImageFormat.Png);
            }

            using (var png = new Bitmap(args[1]))
            {
                var message = QrMessage.DeserializeFromQr(png);
                Console.WriteLine(new CryptedEnvelope(message.MessageContents).RetrieveEnvelopeContents(containerName, true));
            }
        }
    }
}
