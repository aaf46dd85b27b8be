/*
 * Hands out Chilkat SFTP objects that are already unlocked with the SSH key held in this class, so
 * callers never do the unlock step themselves.
 */
using System;
using Chilkat;

namespace LordeVan.XStream.Library
{
    class ChilkatProvider
    {
        #region Chilkat DLL Unlock Keys

        /// <summary>
        /// Unlock keys, one per Chilkat component; each is passed as is to that component's
        /// UnlockComponent call.
        /// </summary>
        private const string Mail = "<CHILKAT_MAIL_UNLOCK_KEY>";
        private const string Zip = "<CHILKAT_ZIP_UNLOCK_KEY>";
        private const string Crypt = "<CHILKAT_CRYPT_UNLOCK_KEY>";
        private const string MHT = "<CHILKAT_MHT_UNLOCK_KEY>";
        private const string S_MIME = "<CHILKAT_SMIME_UNLOCK_KEY>";
        private const string Charset = "<CHILKAT_CHARSET_UNLOCK_KEY>";
        private const string IMAP = "<CHILKAT_IMAP_UNLOCK_KEY>";
        private const string Bounce = "<CHILKAT_BOUNCE_UNLOCK_KEY>";
        private const string PFX = "<CHILKAT_PFX_UNLOCK_KEY>";
        private const string FTP2 = "<CHILKAT_FTP2_UNLOCK_KEY>";
        private const string HTTP = "<CHILKAT_HTTP_UNLOCK_KEY>";
        private const string HTML_to_XML = "<CHILKAT_HTMLTOXML_UNLOCK_KEY>";
        private const string XMP = "<CHILKAT_XMP_UNLOCK_KEY>";
        private const string RSA = "<CHILKAT_RSA_UNLOCK_KEY>";
        private const string DSA = "<CHILKAT_DSA_UNLOCK_KEY>";
        private const string SSH_SFTP = "<CHILKAT_SSH_UNLOCK_KEY>"; // sftp and all related ssh stuff.
        private const string Diffie_Hellman = "<CHILKAT_DIFFIE_UNLOCK_KEY>";
        private const string Compression = "<CHILKAT_COMPRESSION_UNLOCK_KEY>";
        private const string Socket = "<CHILKAT_SOCKET_UNLOCK_KEY>";
        private const string TAR = "<CHILKAT_TAR_UNLOCK_KEY>";

        #endregion

        /// <summary>
        /// Creates a new SFtp object on every call, so the caller owns it and its connection state.
        /// When UnlockComponent returns false, a general Exception is thrown instead of returning
        /// an object that would refuse to work.
        /// </summary>
        internal static Chilkat.SFtp GetUnlockedSFtp()
        {
            Chilkat.SFtp objFtp = new Chilkat.SFtp();
            if (!objFtp.UnlockComponent(ChilkatProvider.SSH_SFTP))
                throw new Exception("Chilkat license expired");

            return objFtp;
        }
    }
}
