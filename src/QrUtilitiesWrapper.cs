/*
 * Turns text into a QR bitmap and a QR bitmap back into its decoded result through ZXing, and adds
 * base64 conversions and Trace-based logging. Decoding runs the bitmap's luminance through a
 * hybrid binarizer and hands it to one static reader that every wrapper instance shares. Encoding
 * writes a QR code of the requested pixel size, 300 by 300 when none is given. Each log method
 * formats its message with the invariant culture and passes it to the System.Diagnostics.Trace
 * level of the same name, except fatal messages, which go out at error level.
 */
using System;


using System.Globalization;




using System.Drawing;



namespace CryptoQrUtilities

{
    public class QrUtilitiesWrapper

    {

        private const int c_defaultQrHeight = 300;

        private const int c_defaultQrWidth = 300;

        
        #region Class QR-decoder members

        
        /// <summary>
        /// Created once per process and reused by every call to GetQrDecoding on any instance.
        /// </summary>
        private static ZXing.QrCode.QRCodeReader s_qrReader = new ZXing.QrCode.QRCodeReader();


        public ZXing.Result GetQrDecoding(Bitmap qrImage)

        {

            ZXing.Result result = null;


            ZXing.BinaryBitmap dataBitmap = new ZXing.BinaryBitmap(

                new ZXing.Common.HybridBinarizer(


                    new ZXing.BitmapLuminanceSource(qrImage)));


            result = s_qrReader.decode(dataBitmap);


            // A result counts only if it carries raw bytes, so callers get null both when nothing
            // was found and when a result came back without raw data.
            return (result != null &&

                        result.RawBytes != null) ? result : null;

        }
        #endregion


#region Class QR-encoder members


        public Bitmap GetQrEncoding(string text, int imageWidth = c_defaultQrWidth,

                                                    int imageHeight = c_defaultQrHeight)

        {

            ZXing.BarcodeWriter qrEncoder = new ZXing.BarcodeWriter

            {

                Format = ZXing.BarcodeFormat.QR_CODE,



                Options = new ZXing.Common.EncodingOptions

                {

                    Height = imageHeight,

                    Width = imageWidth

                }

            };

            return qrEncoder.Write(text);

        }
        #endregion
    }

    public static class StringExtensions

    {

        public static string ToBase64(this Byte[] inputBuffer)

        {

            return Convert.ToBase64String(inputBuffer);

        }


        public static Byte[] FromBase64(this string encodedData)

        {

            return Convert.FromBase64String(encodedData);

        }

    }

    public static class Logger

    {

        public static void LogInfo(string messageFormat, params object[] args)

        {

            // The invariant culture keeps numbers and dates in the logged text the same whatever
            // culture the calling thread runs under.
            string messageProper = string.Format(CultureInfo.InvariantCulture, messageFormat, args);


            string uiMessage = string.Format("{0}{1}{1}(Hit Ctrl+C to copy this message contents)",

                                                messageProper, Environment.NewLine);


            System.Diagnostics.Trace.TraceInformation(messageProper);

        }


        public static void LogWarning(string messageFormat, params object[] args)

        {

            string messageProper = string.Format(CultureInfo.InvariantCulture, messageFormat, args);


            System.Diagnostics.Trace.TraceWarning(messageProper);

        }


        public static void LogError(string messageFormat, params object[] args)

        {

            string messageProper = string.Format(CultureInfo.InvariantCulture, messageFormat, args);


            System.Diagnostics.Trace.TraceError(messageProper);

        }


        public static void LogFatal(string messageFormat, params object[] args)

        {

            // The prefix joins the format string before formatting, so the format "x {0}" with
            // argument 5 gives "FATAL: x 5".
            string messageProper = string.Format(CultureInfo.InvariantCulture, "FATAL: " + messageFormat, args);


            System.Diagnostics.Trace.TraceError(messageProper);

        }

    }

}
