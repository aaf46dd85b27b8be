/*
 * Wraps DidiSoft PGPLib for encrypting files and strings and for decrypting files, creating a new
 * PGPLib on each call.
 */
using DidiSoft;
using System.IO;

namespace LordeVan.XStream.Library
{
    public class EncryptDecryptUtility
    {
        #region Fields

        private string strEncryptKeyFileName = "";
        #endregion

        #region Properties

        public string EncryptKeyFileName
        {
            // Null is stored and returned as an empty string, so the property never yields null.
            get { return strEncryptKeyFileName ?? ""; }
            set
            {
                strEncryptKeyFileName = value ?? "";
            }
        }
        #endregion

        #region Methods

        public void Decrypt(string EncFN, string PrivateKeyFN, string Passphrase, string DecFN)
        {
            PGPLib objLib = new PGPLib();

            objLib.DecryptFile(EncFN, PrivateKeyFN, Passphrase, DecFN);
        }

        /// <summary>
        /// The key path comes from the parameter, which hides the field of the same name;
        /// EncryptKeyFileName plays no part here.
        /// </summary>
        public string EncryptString(string strToEncrypt, string strEncryptKeyFileName)
        {
            FileInfo fi = new FileInfo(strEncryptKeyFileName);
            PGPLib objLib = new PGPLib();
            
            return objLib.EncryptString(strToEncrypt, fi);
        }

        /// <summary>
        /// Uses EncryptKeyFileName. The two true arguments are the library's armor and
        /// integrity-check flags, in that order.
        /// </summary>
        public void EncryptFile(string dataFileName, string outputFileName)
        {
            FileInfo fi = new FileInfo(strEncryptKeyFileName);
            PGPLib objLib = new PGPLib();
            // fi.ToString() gives back the path as it was set.
            objLib.EncryptFile(dataFileName, fi.ToString(), outputFileName, true, true);
        }
        #endregion
    }
}
