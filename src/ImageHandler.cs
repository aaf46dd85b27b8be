/*
 * Converts images between formats for the rest of the library in two ways. The SVG, BMP and JPEG
 * conversions hand their input, either as a string or as raw bytes, to a fresh ImageUtility and
 * return the bytes it produces; the 1bpp variants produce one-bit-per-pixel images.
 * CardinalWebServiceClient uses SVGtoJPG1bpp for delivery signatures. ConvertImage works on files
 * instead: it runs the external convert program from the configured folder on a source file and
 * writes the target file into the same folder. No method relies on another having been called
 * first.
 */
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web.Services;

namespace LordeVan.XStream.Library
{
	/// <summary>
	/// Thin wrapper over LordeVan.Utilities.ImageUtility; every conversion creates and disposes its
	/// own utility instance, so no state is kept between calls.
	/// </summary>
	public class ImageHandler
    {
        /// <summary>
        /// Exposes the static logger declared at the end of the class.
        /// </summary>
        private static log4net.ILog Log { get { return _log; } }
        #region Public Methods

		public ImageHandler()
        {
            Initialize();
        }


        private void Initialize()
        {
        }
        /// <summary>
        /// Passes the transparency choice through to the utility; the utility is disposed once its
        /// bytes are returned.
        /// </summary>
        public byte[] SVGtoBMP(byte[] bytImageBytes, bool blnAllowTransparency)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.SVGtoBMP(bytImageBytes, blnAllowTransparency);
            }
        }
        /// <summary>
        /// Converts the file strImageName.strImageTypeFrom in strImagePath into strImageTypeTo in
        /// the same folder; for example, types svg and jpg with the name sig turn sig.svg into
        /// sig.jpg. Returns "Success" or an error message, and conversion failures are reported as
        /// messages rather than thrown.
        /// </summary>
        public string ConvertImage(string strImageTypeFrom, string strImageTypeTo, string strImagePath, string strImageName)
        {
            string strConvertPath = Properties.Settings.Default.ImageConvertPath;
            // The executable is checked before any process starts; when it is missing, the
            // returned message names the configured folder and nothing is converted.
            if (!File.Exists(strConvertPath + "\\" + "convert.exe"))
            {
                string strMsg = "ImageMagik Not found at " + strConvertPath;
                _log.Error(strMsg);
                return strMsg;
            }

            try
            {
                string strImageTypeFromPath = strImagePath + "\\" + strImageName + "." + strImageTypeFrom;
                string strImageTypeToPath = strImagePath + "\\" + strImageName + "." + strImageTypeTo;
                using (Process proc = new Process())
                {
                    proc.StartInfo.FileName = strConvertPath + "\\" + "convert";
                    // Both paths are quoted so that folders or names containing spaces stay single
                    // arguments; the same fixed type, quality, colorspace and density options
                    // apply to every conversion.
                    proc.StartInfo.Arguments = "-type truecolor -quality 100 -colorspace rgb -density 72 \"" + strImageTypeFromPath + "\" \"" + strImageTypeToPath + "\"";
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.Start();
                    // Waits without a timeout, so a hung conversion blocks this thread; a nonzero
                    // exit code returns an error message.
                    proc.WaitForExit();
                    if (proc.ExitCode != 0)
                    {
                        string strMsg = "Error in the Conversion Process, exit code " + proc.ExitCode;
                        _log.Error(strMsg);
                        return strMsg;
                    }
                }
            }
            catch (System.Exception exe)
            {
                // An exception from building the paths, starting the process or waiting for it
                // returns a generic message; the exception itself goes only to the log.
                string strMsg = "Error in the Conversion Process";
                _log.Error(strMsg, exe);
                return strMsg;
            }
            return "Success";
        }

        public byte[] SVGtoBMP(byte[] bytImageBytes)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.SVGtoBMP(bytImageBytes);
            }
        }
        /// <summary>
        /// The string overloads pass the image as text, and the byte overloads pass it as raw
        /// bytes.
        /// </summary>
        public byte[] SVGtoBMP(string strImageString)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.SVGtoBMP(strImageString);
            }
        }

        public byte[] SVGtoBMP(string strImageString, bool blnTransparency)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.SVGtoBMP(strImageString, blnTransparency);
            }
        }

        public byte[] SVGtoJPG(byte[] bytImageBytes)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.SVGtoJPG(bytImageBytes);
            }
        }
        

        public byte[] BMPtoJPG(byte[] bytImageBytes)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.BMPtoJPG(bytImageBytes);
            }
        }

        public byte[] SVGtoJPG(string strImageString)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.SVGtoJPG(strImageString);
            }
        }

        /// <summary>
        /// The 1bpp variants return a one-bit-per-pixel image instead of a full-color one.
        /// </summary>
        public byte[] SVGtoBMP1bpp(byte[] bytImageBytes)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.SVGtoBMP1bpp(bytImageBytes);
            }
        }

        public byte[] SVGtoBMP1bpp(string strImageString)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.SVGtoBMP1bpp(strImageString);
            }
        }

        /// <summary>
        /// The returned Bitmap comes from the utility, which is disposed right after the call.
        /// </summary>
        private Bitmap ConvertTo1Bpp(Bitmap img)
        {
            using (LordeVan.Utilities.ImageUtility imgUtil = new LordeVan.Utilities.ImageUtility())
            {
                return imgUtil.ConvertTo1Bpp(img);
            }
        }

        /// <summary>
        /// A new utility is created and disposed for each single pixel set.
        /// </summary>
        private void SetIndexedPixel(int x, int y, BitmapData bmpData, bool blnPixel)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                img.SetIndexedPixel(x, y, bmpData, blnPixel);
            }
        }

        /// <summary>
        /// Static, since it uses no instance state; it passes a MIME type such as image/jpeg to the
        /// utility's GetEncoderInfo.
        /// </summary>
        static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.GetEncoderInfo(mimeType);
            }
        }

        public byte[] SVGtoJPG1bpp(byte[] bytImageBytes)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.SVGtoJPG1bpp(bytImageBytes);
            }
        }

        /// <summary>
        /// CardinalWebServiceClient calls this overload to turn a signature string into the JPEG
        /// bytes it sends.
        /// </summary>
        public byte[] SVGtoJPG1bpp(string strImageString)
        {
            using (LordeVan.Utilities.ImageUtility img = new LordeVan.Utilities.ImageUtility())
            {
                return img.SVGtoJPG1bpp(strImageString);
            }
        }

        #endregion

        /// <summary>
        /// Single logger for the class, shared through Log and _log.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ImageHandler));
    }
}
