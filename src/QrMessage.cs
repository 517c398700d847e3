using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CryptoQrUtilities.Cryption;

namespace CryptoQrUtilities
{
    /// <summary>
    /// Models a versioned QR message.
    /// </summary>
    [DataContract]
    public class QrMessage
    {
        /// <summary>
        /// Semantic version of the software.
        /// </summary>
        [DataMember]
        public string Version { get; private set; }

        /// <summary>
        /// The contents of the visual part of the QR code.
        /// </summary>
        [DataMember]
        public byte[] MessageContents { get; private set; }

        /// <summary>
        /// True if a message is encrypted.
        /// </summary>
        [DataMember]
        public bool IsEncrypted { get; private set; }

        /// <summary>
        /// Represents an unencrypted QR message.
        /// </summary>
        /// <param name="message">The unencrypted string of visible contents on the QR message.</param>
        public QrMessage(string message)
        {
            IsEncrypted = false;
            // UTF-16 little-endian uses two bytes per character, so "hi" becomes 4 bytes. Readers
            // must decode with the same encoding.
            MessageContents = Encoding.Unicode.GetBytes(message);
            Version = Application.ProductVersion;
        }

        /// <summary>
        /// Represents an encrypted QR message.
        /// </summary>
        /// <param name="message">The plaintext string of visible contents on the QR message</param>
        /// <param name="rsaKeyContainerName">The name of the key container of the public key used to encrypt the message.</param>
        public QrMessage(string message, string rsaKeyContainerName)
        {
            var env = new CryptedEnvelope(message, rsaKeyContainerName, true);
            MessageContents = env.EncryptedContents;
            IsEncrypted = true;
            Version = Application.ProductVersion;
        }

        public static QrMessage DeserializeFromQr(Bitmap qr)
        {
            try
            {
                var qrUtils = new QrUtilitiesWrapper();
                var result = qrUtils.GetQrDecoding(qr);
                if (result == null || result.Text == null)
                {
                    throw new InvalidOperationException("Given QR could not be decoded.");
                }
                // A failure in here is logged once inside DeserializeEncodedMessage and again
                // below.
                return DeserializeEncodedMessage(result.Text);
            }
            catch (Exception ex)
            {
                Logger.LogFatal(
                    "While trying to deserialize a QR bitmap, caught exception {0}",
                    ex.ToString()
                );
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        public static QrMessage DeserializeEncodedMessage(string encodedMessage)
        {
            try
            {
                var serializer = new DataContractSerializer(typeof(QrMessage));
                // This must match SerializeIntoQr exactly: Base64 text that decodes to binary XML,
                // not plain XML.
                using (var memoryStream = new MemoryStream(encodedMessage.FromBase64()))
                using (var reader = XmlDictionaryReader.CreateBinaryReader(
                    memoryStream,
                    XmlDictionaryReaderQuotas.Max))
                {
                    // DataContractSerializer does not run either constructor here. The private
                    // setters are filled straight from the record, so Version holds whatever
                    // version wrote it.
                    return (QrMessage) serializer.ReadObject(reader);
                }
            }
            catch (Exception ex)
            {
                Logger.LogFatal(
                    "While trying to deserialize an encoded message, caught exception {0}",
                    ex.ToString()
                );
                throw;
            }
        }
        
        /// <summary>
        /// Serializes this object into a base64 text format for writing to QR.
        /// See <see cref="QrUtilitiesWrapper.GetQrEncoding"/>.
        /// </summary>
        /// <returns>A bitmap representing the QR code.</returns>
        public Bitmap SerializeIntoQr()
        {
            try
            {
                var serializer = new DataContractSerializer(typeof(QrMessage));
                var qrUtils = new QrUtilitiesWrapper();
                using (var memoryStream = new MemoryStream())
                {
                    // The writer is closed before ToArray so that its buffered binary XML reaches
                    // the stream; read sooner, the bytes could be cut short. MemoryStream.ToArray
                    // still works once the stream is closed.
                    using (var writer = XmlDictionaryWriter.CreateBinaryWriter(memoryStream))
                    {
                        serializer.WriteObject(writer, this);
                    }
                    // Base64 turns the binary record into text for the barcode. The image is 300
                    // by 300 pixels.
                    return qrUtils.GetQrEncoding(memoryStream.ToArray().ToBase64(), 300, 300);
                }
            }
            catch (Exception ex)
            {
                Logger.LogFatal(
                    "While trying to Serialize text into QR, caught exception {0}",
                    ex.ToString()
                );
                throw;
            }
        }
    }
}
