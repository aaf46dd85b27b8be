/*
 * Keeps the old type name working by subclassing the shared FtpUtility. Every constructor passes
 * its arguments through unchanged, and the Obsolete attribute marks each use as outdated for
 * callers.
 */
using System;

namespace LordeVan.XStream.Library
{
    [Obsolete("Use LordeVan.Utilities.General.FTPUtility instead.")]
    public class FtpUtility : LordeVan.Utilities.General.FtpUtility
    {
        public FtpUtility()
            : base()
        { }

        public FtpUtility(String strAddress, String strUsername, String strPassword)
            : base(strAddress, strUsername, strPassword)
        { }

        public FtpUtility(String strAddress, String strUsername, String strPassword, bool blUsePassive)
            : base(strAddress, strUsername, strPassword, blUsePassive)
        { }

        /// <summary>
        /// This overload takes the port as a string and leaves passive mode to the base
        /// constructor.
        /// </summary>
        public FtpUtility(String strAddress, String strUsername, String strPassword, String strFTPPort)
            : base(strAddress, strUsername, strPassword, strFTPPort)
        {
           
        }

        public FtpUtility(String strAddress, String strUsername, String strPassword, String strFTPPort, bool blUsePassive)
            : base(strAddress, strUsername, strPassword, strFTPPort, blUsePassive)
        { }

    }
}
