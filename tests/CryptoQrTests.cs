/*
 * Checks the encryption and QR layers end to end: containers are created, used to seal and open
 * text, and deleted; QR codes are written and read back; and log output reaches the Trace
 * listeners. Each envelope is opened through a fresh CryptedEnvelope built from the sealed bytes
 * alone, so every round trip depends only on those bytes and the container name.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using CryptoQrUtilities;
using CryptoQrUtilities.Cryption;
using Xunit;

namespace CryptoQrUtilities.Tests
{
    // One class, so that no two tests touch the static container registry at once; each test
    // uses a container name of its own and deletes it at the end.
    public class CryptoQrTests
    {
        [Fact]
        public void ContainerKeepsItsKeySizeAndOpensWhatItSeals()
        {
            // The last argument asks for a 2048-bit key, whose RSA block is 256 bytes. Four
            // characters take at most 8 bytes, which fits in a single 16-byte block.
            CryptedEnvelope.CreateRsaPersistentKeyContainer("CryptoQrTests.KeySize", true, 2048);

            var sealedBytes = new CryptedEnvelope("abcd", "CryptoQrTests.KeySize", true).EncryptedContents;

            // 256-byte RSA key block + 16-byte IV + one 16-byte AES block.
            Assert.Equal(288, sealedBytes.Length);
            Assert.Equal("abcd", new CryptedEnvelope(sealedBytes).RetrieveEnvelopeContents("CryptoQrTests.KeySize", true));
            CryptedEnvelope.DeleteKeyFromContainer("CryptoQrTests.KeySize");

            // Without a key size the container gets a 2048-bit key as well.
            CryptedEnvelope.CreateRsaPersistentKeyContainer("CryptoQrTests.DefaultKeySize");
            Assert.Equal(288, new CryptedEnvelope("abcd", "CryptoQrTests.DefaultKeySize", true).EncryptedContents.Length);
            CryptedEnvelope.DeleteKeyFromContainer("CryptoQrTests.DefaultKeySize");
        }

        [Fact]
        public void DeletedContainerIsNoLongerRegistered()
        {
            CryptedEnvelope.CreateRsaPersistentKeyContainer("CryptoQrTests.Delete");
            CryptedEnvelope.DeleteKeyFromContainer("CryptoQrTests.Delete");

            // Sealing under a deleted name is expected to raise the same ArgumentException as
            // opening under a name that was never created.
            Assert.Throws<ArgumentException>(() => new CryptedEnvelope("abcd", "CryptoQrTests.Delete", true));
        }

        [Fact]
        public void EnvelopeOpensNonAsciiTextOnlyWithARegisteredName()
        {
            CryptedEnvelope.CreateRsaPersistentKeyContainer("CryptoQrTests.Envelope");
            // The outer envelope gets only the bytes, so opening it must find the key by container
            // name. The umlauts, ß and CJK characters check that non-ASCII text survives.
            var envelope = new CryptedEnvelope(new CryptedEnvelope("Grüße, 世界", "CryptoQrTests.Envelope", true).EncryptedContents);

            Assert.Equal("Grüße, 世界", envelope.RetrieveEnvelopeContents("CryptoQrTests.Envelope", true));
            Assert.Throws<ArgumentException>(() => envelope.RetrieveEnvelopeContents("CryptoQrTests.Unregistered", true));
            CryptedEnvelope.DeleteKeyFromContainer("CryptoQrTests.Envelope");
        }

        [Fact]
        public void PlainMessageRoundTripsThroughQr()
        {
            var message = new QrMessage("Hello, QR");
            using (var qr = message.SerializeIntoQr())
            {
                // No size is passed here, so the expected 300 by 300 is the encoder's default.
                Assert.Equal(new Size(300, 300), qr.Size);
                var read = QrMessage.DeserializeFromQr(qr);

                Assert.False(read.IsEncrypted);
                Assert.Equal(message.Version, read.Version);
                // An unencrypted message holds its text as UTF-16 bytes, so it is read back with
                // Encoding.Unicode.
                Assert.Equal("Hello, QR", Encoding.Unicode.GetString(read.MessageContents));
            }
        }

        [Fact]
        public void EncryptedMessageRoundTripsThroughQr()
        {
            CryptedEnvelope.CreateRsaPersistentKeyContainer("CryptoQrTests.Qr");
            QrMessage read = null;
            // Each seal is random and ZXing misses about 1 in 100 clean codes, so seal up to three times.
            for (int i = 0; i < 3 && read == null; i++)
            {
                using (var qr = new QrMessage("Grüße, 世界", "CryptoQrTests.Qr").SerializeIntoQr())
                {
                    // An unreadable code raises InvalidOperationException. Swallowing it leaves
                    // read null, so the loop seals again with fresh randomness.
                    try { read = QrMessage.DeserializeFromQr(qr); } catch (InvalidOperationException) { }
                }
            }

            // If all three tries failed, read is still null and this line throws, which fails the
            // test.
            Assert.True(read.IsEncrypted);
            Assert.Equal("Grüße, 世界", new CryptedEnvelope(read.MessageContents).RetrieveEnvelopeContents("CryptoQrTests.Qr", true));
            CryptedEnvelope.DeleteKeyFromContainer("CryptoQrTests.Qr");
        }

        [Fact]
        public void LogsTheDuplicateContainerAndTheBlankQr()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // Trace.Listeners is static, so the finally block removes this listener even when an
            // assertion throws, and later tests do not write into this log.
            Trace.Listeners.Add(listener);
            try
            {
                CryptedEnvelope.CreateRsaPersistentKeyContainer("CryptoQrTests.Log");
                CryptedEnvelope.CreateRsaPersistentKeyContainer("CryptoQrTests.Log");
                CryptedEnvelope.DeleteKeyFromContainer("CryptoQrTests.Log");
                using (var blank = new Bitmap(300, 300))
                {
                    var ex = Assert.Throws<InvalidOperationException>(() => QrMessage.DeserializeFromQr(blank));
                    Assert.Equal("Given QR could not be decoded.", ex.Message);
                }
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("Trying to create RSA key container 'CryptoQrTests.Log', it already exists in Machine-level store.", log.ToString());
            // TextWriterTraceListener writes an event header, then " : ", then the message, so a
            // fatal message's prefix follows that separator.
            Assert.Contains(" : FATAL: While trying to deserialize a QR bitmap", log.ToString());
        }

        [Fact]
        public void EncodedMessageReadsBackAndRejectsNonBase64()
        {
            var message = new QrMessage("Hello, QR");
            string encoded;
            using (var qr = message.SerializeIntoQr())
            {
                // Reading the QR with the wrapper directly gives the encoded text itself instead
                // of a QrMessage.
                encoded = new QrUtilitiesWrapper().GetQrDecoding(qr).Text;
            }

            Assert.Equal(message.MessageContents, QrMessage.DeserializeEncodedMessage(encoded).MessageContents);
            Assert.Throws<FormatException>(() => QrMessage.DeserializeEncodedMessage("not base64!"));
        }

        [Fact]
        public void WrapperRoundTripsText()
        {
            var wrapper = new QrUtilitiesWrapper();
            // The explicit 200 by 200 overrides the default size, and the URL checks that its
            // punctuation comes back unchanged.
            using (var qr = wrapper.GetQrEncoding("https://example.org/?q=1", 200, 200))
            {
                Assert.Equal("https://example.org/?q=1", wrapper.GetQrDecoding(qr).Text);
            }
        }
    }
}
