/*
 * Turns SVG text or bytes, or BMP bytes, into BMP or JPEG bytes; strings are UTF-8 encoded before
 * parsing. Every SVG path goes through RenderSvg, which parses with the Svg library and, unless
 * transparency is allowed, flattens onto white through OnWhite. Black-and-white output then passes
 * through ConvertTo1Bpp, which writes bits into locked bitmap memory with SetIndexedPixel. JPEG
 * output is encoded at quality 100 by the encoder GetEncoderInfo finds. The class holds no state,
 * so Dispose has nothing to release.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Svg;

namespace LordeVan.Utilities
{
    /// <summary>
    /// Renders SVG images (signatures) to BMP and JPEG bytes, optionally reduced to one bit per pixel.
    /// Opaque output is drawn on a white background.
    /// </summary>
    public class ImageUtility : IDisposable
    {
        /// <summary>
        /// With transparency allowed the drawn bitmap is copied without a white background being
        /// painted behind it.
        /// </summary>
        public byte[] SVGtoBMP(byte[] bytImageBytes, bool blnAllowTransparency)
        {
            using (Bitmap image = RenderSvg(bytImageBytes, blnAllowTransparency))
            {
                return ToBytes(image, ImageFormat.Bmp);
            }
        }

        public byte[] SVGtoBMP(byte[] bytImageBytes)
        {
            return SVGtoBMP(bytImageBytes, false);
        }

        public byte[] SVGtoBMP(string strImageString)
        {
            return SVGtoBMP(Encoding.UTF8.GetBytes(strImageString), false);
        }

        public byte[] SVGtoBMP(string strImageString, bool blnTransparency)
        {
            return SVGtoBMP(Encoding.UTF8.GetBytes(strImageString), blnTransparency);
        }

        public byte[] SVGtoJPG(byte[] bytImageBytes)
        {
            using (Bitmap image = RenderSvg(bytImageBytes, false))
            {
                return ToJpeg(image);
            }
        }

        public byte[] SVGtoJPG(string strImageString)
        {
            return SVGtoJPG(Encoding.UTF8.GetBytes(strImageString));
        }

        /// <summary>
        /// Redrawing the decoded BMP on white gives a 24-bit RGB copy and turns any transparent
        /// areas white before JPEG encoding.
        /// </summary>
        public byte[] BMPtoJPG(byte[] bytImageBytes)
        {
            using (MemoryStream stream = new MemoryStream(bytImageBytes))
            using (Bitmap source = new Bitmap(stream))
            using (Bitmap image = OnWhite(source))
            {
                return ToJpeg(image);
            }
        }

        public byte[] SVGtoBMP1bpp(byte[] bytImageBytes)
        {
            using (Bitmap image = RenderSvg(bytImageBytes, false))
            using (Bitmap mono = ConvertTo1Bpp(image))
            {
                return ToBytes(mono, ImageFormat.Bmp);
            }
        }

        public byte[] SVGtoBMP1bpp(string strImageString)
        {
            return SVGtoBMP1bpp(Encoding.UTF8.GetBytes(strImageString));
        }

        /// <summary>
        /// JPEG holds no 1bpp images: the black and white image is saved as a JPEG of its pixels.
        /// </summary>
        public byte[] SVGtoJPG1bpp(byte[] bytImageBytes)
        {
            using (Bitmap image = RenderSvg(bytImageBytes, false))
            using (Bitmap mono = ConvertTo1Bpp(image))
            using (Bitmap rgb = OnWhite(mono))
            {
                return ToJpeg(rgb);
            }
        }

        public byte[] SVGtoJPG1bpp(string strImageString)
        {
            return SVGtoJPG1bpp(Encoding.UTF8.GetBytes(strImageString));
        }

        /// <summary>
        /// Reduces an image to black and white: a pixel is white when its brightness (transparent
        /// pixels counting as white) is at least half.
        /// </summary>
        public Bitmap ConvertTo1Bpp(Bitmap img)
        {
            Bitmap bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format1bppIndexed);
            // The bits are locked for read-write because SetIndexedPixel reads each byte to change
            // one bit of it. UnlockBits in finally releases the lock even if reading a pixel
            // throws.
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);
            try
            {
                for (int y = 0; y < img.Height; y++)
                {
                    for (int x = 0; x < img.Width; x++)
                    {
                        Color c = img.GetPixel(x, y);
                        // Alpha blends brightness toward white: opaque black (brightness 0, A 255)
                        // gives 0 and a fully transparent pixel gives 1. Black at A 100 gives
                        // (0*100+155)/255 ≈ 0.61, which counts as white.
                        float brightness = (c.GetBrightness() * c.A + 255 - c.A) / 255f;
                        SetIndexedPixel(x, y, bmpData, brightness >= 0.5f);
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(bmpData);
            }
            return bmp;
        }

        /// <summary>
        /// Sets the bit of pixel (x, y) in locked 1bpp data: true is palette entry 1 (white).
        /// </summary>
        public void SetIndexedPixel(int x, int y, BitmapData bmpData, bool blnPixel)
        {
            // Each row starts at Scan0 plus y times Stride, which is padded and can exceed
            // width/8, and pixel x sits in byte x>>3. For example, x=10 is byte 1 with mask
            // 0x80>>2 = 0x20, because the most significant bit is the leftmost pixel.
            IntPtr address = IntPtr.Add(bmpData.Scan0, y * bmpData.Stride + (x >> 3));
            byte value = Marshal.ReadByte(address);
            byte mask = (byte)(0x80 >> (x & 7));
            // Only this pixel's bit changes; the other seven pixels sharing the byte keep their
            // values.
            Marshal.WriteByte(address, blnPixel ? (byte)(value | mask) : (byte)(value & ~mask));
        }

        public ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            // The MIME type match is case-sensitive; when no encoder matches, the loop ends and
            // null is returned.
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
            {
                if (codec.MimeType == mimeType)
                {
                    return codec;
                }
            }
            return null;
        }

        public void Dispose()
        {
        }

        private static Bitmap RenderSvg(byte[] bytImageBytes, bool blnAllowTransparency)
        {
            SvgDocument document;
            using (MemoryStream stream = new MemoryStream(bytImageBytes))
            {
                document = SvgDocument.Open<SvgDocument>(stream);
            }
            using (Bitmap drawn = document.Draw())
            {
                // The drawn bitmap is disposed when this block ends, so a new bitmap is returned
                // in either case.
                return blnAllowTransparency ? new Bitmap(drawn) : OnWhite(drawn);
            }
        }

        private static Bitmap OnWhite(Image source)
        {
            // Clearing to white before drawing makes the source's transparent pixels white, since
            // 24bppRgb has no alpha channel. Passing width and height keeps the source's pixel
            // size whatever its resolution.
            Bitmap image = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                g.DrawImage(source, 0, 0, source.Width, source.Height);
            }
            return image;
        }

        private byte[] ToJpeg(Bitmap image)
        {
            using (EncoderParameters parameters = new EncoderParameters(1))
            using (MemoryStream stream = new MemoryStream())
            {
                // 100 is the highest JPEG quality setting, though the encoding is still lossy.
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
                image.Save(stream, GetEncoderInfo("image/jpeg"), parameters);
                return stream.ToArray();
            }
        }

        private static byte[] ToBytes(Bitmap image, ImageFormat format)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, format);
                return stream.ToArray();
            }
        }
    }
}
