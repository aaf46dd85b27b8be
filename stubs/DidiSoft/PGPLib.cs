// Stand-in for DidiSoft's OpenPGP library (PGPLib): encrypts to a public key file and decrypts with a private key file through BouncyCastle's OpenPGP.
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace DidiSoft
{
    public class PGPLib
    {
        /// <summary>
        /// Encrypts a file for the key in publicKeyFileName (armored or binary key file); the output
        /// is ASCII armored when asciiArmor is set, and carries a modification detection code when
        /// withIntegrityCheck is set.
        /// </summary>
        public void EncryptFile(string dataFileName, string publicKeyFileName, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            PgpPublicKey key = ReadEncryptionKey(publicKeyFileName);
            using (Stream input = File.OpenRead(dataFileName))
            using (Stream output = File.Create(outputFileName))
            {
                Encrypt(input, Path.GetFileName(dataFileName), File.GetLastWriteTimeUtc(dataFileName), key, output, asciiArmor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Encrypts text (UTF-8) for the key in publicKeyFile and returns the ASCII armored message.
        /// </summary>
        public string EncryptString(string stringToEncrypt, FileInfo publicKeyFile)
        {
            PgpPublicKey key = ReadEncryptionKey(publicKeyFile.FullName);
            using (Stream input = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt)))
            using (MemoryStream output = new MemoryStream())
            {
                Encrypt(input, "", DateTime.UtcNow, key, output, true, true);
                return Encoding.ASCII.GetString(output.ToArray());
            }
        }

        /// <summary>
        /// Decrypts an armored or binary message with the matching key of privateKeyFile into
        /// outputFileName and returns the file name the message carried.
        /// </summary>
        public string DecryptFile(string encryptedFile, string privateKeyFile, string privateKeyPassword, string outputFileName)
        {
            PgpSecretKeyRingBundle secretKeys;
            using (Stream keyIn = File.OpenRead(privateKeyFile))
            {
                secretKeys = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(keyIn));
            }
            using (Stream input = File.OpenRead(encryptedFile))
            {
                PgpObjectFactory factory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(input));
                PgpObject first = factory.NextPgpObject();
                PgpEncryptedDataList list = first as PgpEncryptedDataList ?? (PgpEncryptedDataList)factory.NextPgpObject();

                PgpPublicKeyEncryptedData data = null;
                PgpPrivateKey privateKey = null;
                foreach (PgpEncryptedData candidate in list.GetEncryptedDataObjects())
                {
                    PgpPublicKeyEncryptedData keyData = candidate as PgpPublicKeyEncryptedData;
                    PgpSecretKey secretKey = keyData == null ? null : secretKeys.GetSecretKey(keyData.KeyId);
                    if (secretKey != null)
                    {
                        privateKey = secretKey.ExtractPrivateKey((privateKeyPassword ?? "").ToCharArray());
                        data = keyData;
                        break;
                    }
                }
                if (data == null)
                {
                    throw new PgpException("No private key in " + privateKeyFile + " can decrypt " + encryptedFile + ".");
                }

                using (Stream clear = data.GetDataStream(privateKey))
                {
                    PgpObjectFactory plainFactory = new PgpObjectFactory(clear);
                    PgpObject message = plainFactory.NextPgpObject();
                    PgpCompressedData compressed = message as PgpCompressedData;
                    if (compressed != null)
                    {
                        plainFactory = new PgpObjectFactory(compressed.GetDataStream());
                        message = plainFactory.NextPgpObject();
                    }
                    if (message is PgpOnePassSignatureList)
                    {
                        message = plainFactory.NextPgpObject();
                    }
                    PgpLiteralData literal = message as PgpLiteralData;
                    if (literal == null)
                    {
                        throw new PgpException("The message in " + encryptedFile + " holds no data.");
                    }
                    using (Stream output = File.Create(outputFileName))
                    {
                        literal.GetInputStream().CopyTo(output);
                    }
                    if (data.IsIntegrityProtected() && !data.Verify())
                    {
                        throw new PgpException("The message in " + encryptedFile + " failed its integrity check.");
                    }
                    return literal.FileName;
                }
            }
        }

        /// <summary>
        /// The first encryption subkey of the key file, else its first key able to encrypt.
        /// </summary>
        private static PgpPublicKey ReadEncryptionKey(string publicKeyFileName)
        {
            PgpPublicKey found = null;
            using (Stream keyIn = File.OpenRead(publicKeyFileName))
            {
                PgpPublicKeyRingBundle bundle = new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(keyIn));
                foreach (PgpPublicKeyRing ring in bundle.GetKeyRings())
                {
                    foreach (PgpPublicKey key in ring.GetPublicKeys())
                    {
                        if (key.IsEncryptionKey && !key.IsMasterKey)
                        {
                            return key;
                        }
                        if (key.IsEncryptionKey && found == null)
                        {
                            found = key;
                        }
                    }
                }
            }
            if (found == null)
            {
                throw new PgpException("No encryption key in " + publicKeyFileName + ".");
            }
            return found;
        }

        private static void Encrypt(Stream input, string name, DateTime modified, PgpPublicKey key, Stream output, bool asciiArmor, bool withIntegrityCheck)
        {
            ArmoredOutputStream armored = asciiArmor ? new ArmoredOutputStream(output) : null;
            // Cipher and compression are fixed here at AES-256 and ZIP. The library lets callers
            // choose both through its properties.
            PgpEncryptedDataGenerator encryptor = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, withIntegrityCheck, new SecureRandom());
            encryptor.AddMethod(key);
            using (Stream encrypted = encryptor.Open(armored ?? output, new byte[1 << 16]))
            {
                PgpCompressedDataGenerator compressor = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                using (Stream compressed = compressor.Open(encrypted))
                {
                    PgpLiteralDataGenerator literal = new PgpLiteralDataGenerator();
                    using (Stream plain = literal.Open(compressed, PgpLiteralData.Binary, name, modified, new byte[1 << 16]))
                    {
                        input.CopyTo(plain);
                    }
                }
            }
            if (armored != null)
            {
                armored.Dispose();
            }
        }
    }
}
