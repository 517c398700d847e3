using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace CryptoQrUtilities.Cryption
{
    [DataContract]
    public class CryptedEnvelope
    {
        //*************
        //* Constructors
        //*************
        #region Constructors

        public CryptedEnvelope (string plainInput, string rsaContainerName, bool useOAEPPadding = true)
        {
            CreateCryptedEnvelope (plainInput, rsaContainerName, useOAEPPadding);
        }


        public CryptedEnvelope (Byte[] encryptedInformation)
        {
            EncryptedContents = encryptedInformation;
        }
        #endregion

        //*************
        //* Properties
        //*************
        [DataMember]
        public Byte[] EncryptedContents { get; private set; }



        //***********
        //* Statics
        //***********
        #region static members

        private static readonly Dictionary<string, CspProviderFlags> s_containerStoreLocation = new Dictionary<string, CspProviderFlags>();

        //***********************
        //* Static 'public' code
        //***********************
        /// <summary>
        /// Create and physically store a Microsoft Crypto-API key pair container inside the system.
        /// </summary>
        /// <param name="containerName">The caller designated container name.</param>
        /// <param name="useMachineLevelStore">True/False to store the container at the machine level ('All Users') or user level ('This user only').</param>
        /// <param name="keySize">Public/Private key size to use.</param>
        public static void CreateRsaPersistentKeyContainer (string containerName, bool useMachineLevelStore = true, int keySize = 2048)
        {
            if (s_containerStoreLocation.ContainsKey (containerName))
            {
                Logger.LogWarning ("Trying to create RSA key container '{0}', it already exists in {1} store.",
                                            containerName, StoreLevelName (useMachineLevelStore));

                return;
            }


            try
            {
                var cspParams = new CspParameters (1)
                {
                    KeyContainerName = containerName,

                    Flags = StoreLevelFlag (useMachineLevelStore)
                };


                using (var RSA = new RSACryptoServiceProvider (keySize, cspParams))
                {
                    RSA.PersistKeyInCsp = true;

                    Logger.LogInfo ("Created RSA persistent container '{0}' with key-size {1}.",
                                        containerName, RSA.KeySize);

                    RSA.Clear ();
                }
            }
            catch (CryptographicException cex)
            {
                Logger.LogFatal ("While creating persistent RSA key container '{0}', caught exception {1}",
                                    containerName, cex.ToString ());   // this should never happen.

                throw;
            }


            s_containerStoreLocation.Add (containerName, StoreLevelFlag (useMachineLevelStore));
        }



        /// <summary>
        /// Delete the key held in a given registered container.
        /// </summary>
        /// <param name="containerName"></param>
        public static void DeleteKeyFromContainer (string containerName)
        {
            VerifyRsaKeyContainerRegistered (containerName);


            try
            {
                var cspParams = new CspParameters (1)
                {
                    KeyContainerName = containerName,

                    Flags = s_containerStoreLocation [containerName]
                };


                using (var RSA = new RSACryptoServiceProvider (cspParams))
                {
                    RSA.PersistKeyInCsp = false;

                    RSA.Clear ();

                    Logger.LogInfo ("RSA key was deleted from the container '{0}'.", containerName);
                }
            }
            catch (CryptographicException cex)
            {
                Logger.LogFatal ("While deleting persistent RSA key from container '{0}', caught exception {1}",
                                    containerName, cex.ToString ());   // this should never happen.

                throw;
            }


            s_containerStoreLocation.Remove (containerName);
        }



        //************************
        //* Instance 'public' code
        //************************
        /// <summary>
        /// Creates an encrypted envelope from the supplied plain-input string and RSA container name.
        /// </summary>
        /// <param name="plainInput">Unencrypted input as a string.</param>
        /// <param name="rsaContainerName">RSA container name that holds the public-private key pair.</param>
        /// <param name="useOAEPPadding">True/False to use OAEP padding for the RSA encryption.</param>
        private void CreateCryptedEnvelope (string plainInput, string rsaContainerName, bool useOAEPPadding)
        {
            using (var AES = new AesCryptoServiceProvider ())
            {
                var cipherText = AesEncryptText (plainInput, AES.Key, AES.IV);
                var encryptedAesKey = RsaEncryptKey (AES.Key, rsaContainerName, useOAEPPadding);


                // {[Encrypted AES Key], [AES Initialization Vector], [Encrypted Plain Input]}
                EncryptedContents = new Byte [encryptedAesKey.Length + AES.IV.Length + cipherText.Length];

                Buffer.BlockCopy (encryptedAesKey, 0, EncryptedContents, 0, encryptedAesKey.Length);

                Buffer.BlockCopy (AES.IV, 0, EncryptedContents, encryptedAesKey.Length, AES.IV.Length);

                Buffer.BlockCopy (cipherText, 0, EncryptedContents, encryptedAesKey.Length + AES.IV.Length, cipherText.Length);


                // after all the content has been stitched together, clear the AES key and vector
                AES.Clear ();
            }
        }

        #region Private implementation-level private methods

        private Byte[] AesEncryptText (string plainInput, Byte[] aesKey, Byte[] aesIv)
        {
            var buffer = Encoding.Unicode.GetBytes (plainInput);


            try
            {
                byte[] encryptedData;


                using (var AES = new AesCryptoServiceProvider { Key = aesKey, IV = aesIv })
                {
                    using (ICryptoTransform transform = AES.CreateEncryptor (aesKey, aesIv))
                    {
                        encryptedData = transform.TransformFinalBlock (buffer, 0, buffer.Length);

                        AES.Clear ();
                    }
                }


                return encryptedData;
            }
            catch (Exception ex)
            {
                Logger.LogFatal ("While AES encrypting text, caught exception {0}", ex.ToString ());

                throw;
            }

        }



        private Byte[] RsaEncryptKey (Byte[] aesKeyToEncrypt, string containerName, bool useOAEPPadding)
        {
            VerifyRsaKeyContainerRegistered (containerName);


            try
            {
                byte[] encryptedKeyOutput;


                var cspParams = new CspParameters (1)
                {
                    KeyContainerName = containerName,

                    Flags = s_containerStoreLocation [containerName]
                };


                using (var RSA = new RSACryptoServiceProvider (cspParams))
                {
                    encryptedKeyOutput = RSA.Encrypt (aesKeyToEncrypt, useOAEPPadding);

                    RSA.Clear ();
                }


                return encryptedKeyOutput;
            }
            catch (CryptographicException cex)
            {
                Logger.LogFatal ("While encrypting AES key, caught exception {0}", cex.ToString ());

                throw;
            }
        }

        #endregion


        //*************
        //* Decryption
        //*************
        #region Decryption related members


        public string RetrieveEnvelopeContents (string containerName, bool useOAEPPadding)
        {
            VerifyRsaKeyContainerRegistered (containerName);


            try
            {
                var cspParams = new CspParameters (1)
                {
                    KeyContainerName = containerName,

                    Flags = s_containerStoreLocation [containerName]
                };


                Byte[] encryptedAesKey = null, encryptedPlainInput = null, aesIv = null;

                string plainOutput;


                using (var RSA = new RSACryptoServiceProvider (cspParams))
                {
                    using (var AES = new AesCryptoServiceProvider ())
                    {
                        // Step #1: Read the encrypted AES key, AES initialization vector (IV) and the encrypted input data,
                        //          using the known block (RSA key) size and the AES key and IV sizes.
                        int keyBlockSize = RSA.KeySize >> 3;    // RSA key size in bytes (eg: 1024 >> 3 == 128 bytes)

                        encryptedAesKey = new Byte [keyBlockSize];
                        var aesIvSize = AES.IV.Length;  // 16 bytes usually, for 128-bit IV (and key size of 32 bytes, for 256-bit)
                        aesIv = new Byte [aesIvSize];

                        int dataBlockSize = EncryptedContents.Length - (keyBlockSize + aesIvSize);
                        encryptedPlainInput = new Byte [dataBlockSize];

                        Buffer.BlockCopy (EncryptedContents, 0, encryptedAesKey, 0, keyBlockSize);
                        Buffer.BlockCopy (EncryptedContents, keyBlockSize, aesIv, 0, aesIvSize);
                        Buffer.BlockCopy (EncryptedContents, keyBlockSize + aesIvSize, encryptedPlainInput, 0, dataBlockSize);

                        // Step #2: Decrypt the AES key using the RSA Key, then using the AES key/IV, decrypt the input.
                        var aesKey = GetAesKey (encryptedAesKey, containerName, useOAEPPadding);
                        plainOutput = decryptOriginalMessage (encryptedPlainInput, aesKey, aesIv);

                        AES.Clear ();
                    }

                    RSA.Clear ();
                }


                return plainOutput;
            }
            catch (CryptographicException cex)
            {
                Logger.LogFatal ("While decrypting envelope, caught exception {0}", cex.ToString ());

                throw;
            }
        }


        private Byte[] GetAesKey (Byte[] encryptedAesKey, string containerName, bool useOAEPPadding)
        {
            try
            {
                byte[] decryptedKeyOutput;


                var cspParams = new CspParameters (1)
                {
                    KeyContainerName = containerName,

                    Flags = s_containerStoreLocation [containerName]
                };


                using (var RSA = new RSACryptoServiceProvider (cspParams))
                {
                    decryptedKeyOutput = RSA.Decrypt (encryptedAesKey, useOAEPPadding);

                    RSA.Clear ();
                }


                return decryptedKeyOutput;
            }
            catch (CryptographicException cex)
            {
                Logger.LogFatal ("While decrypting AES key, caught exception {0}", cex.ToString ());

                throw;
            }
        }


        private string decryptOriginalMessage (Byte[] encryptedMessage, Byte[] aesKey, Byte[] aesIv)
        {
            try
            {
                Byte[] rawData;


                using (var AES = new AesCryptoServiceProvider { Key = aesKey, IV = aesIv })
                {
                    using (ICryptoTransform transform = AES.CreateDecryptor (aesKey, aesIv))
                    {
                        rawData = transform.TransformFinalBlock (encryptedMessage, 0, encryptedMessage.Length);

                        AES.Clear ();
                    }
                }


                var decryptedPlainMessage = Encoding.Unicode.GetString (rawData);

                Array.Clear (rawData, 0, rawData.Length);


                return decryptedPlainMessage;
            }
            catch (CryptographicException cex)
            {
                Logger.LogFatal ("While decrypting the original message, caught exception {0}", cex.ToString ());

                throw;
            }
        }

        #endregion
        #endregion


        //***************************
        //* Private static methods
        //***************************
        #region Implementation-level private methods

        /// <summary>
        /// Retrieve the Microsoft Crypto-API key pair container store name based on the value of the boolean parameter<see cref="isMachineLevel"/>.
        /// </summary>
        /// <param name="isMachineLevel">True/False to indicate whether to retrieve the 'Machine-level' or 'User-level' store name.</param>
        /// <returns></returns>
        static string StoreLevelName (bool isMachineLevel)
        {
            return (isMachineLevel) ? "Machine-level" : "User-level";
        }


        /// <summary>
        /// Retrieve the matching CspProviderFlags value based on the value of the boolean parameter<see cref="isMachineLevel"/>.
        /// </summary>
        /// <param name="isMachineLevel"></param>
        /// <returns></returns>
        static CspProviderFlags StoreLevelFlag (bool isMachineLevel)
        {
            return (isMachineLevel) ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags;
        }



        /// <summary>
        /// Ensures that the supplied container name has already been registered. Otherwise,
        /// the decryption will fail with a 'CryptographicException'.
        /// </summary>
        /// <param name="containerName"></param>
        static void VerifyRsaKeyContainerRegistered (string containerName)
        {
            if (!s_containerStoreLocation.ContainsKey (containerName))
            {
                throw new ArgumentException (string.Format ("RSA key container '{0}' is not registered.",
                                                                containerName));
            }
        }


        #endregion
    }
}
