// Stand-in for KUtility's DDSImage: decodes DDS data with the Pfim package.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace KUtility
{
    /// <summary>
    /// Accepts only Rgba32 and Rgb24 data and copies it row by row into one bitmap; any other
    /// format throws NotSupportedException.
    /// </summary>
    public class DDSImage
    {
        public Bitmap[] images;

        public DDSImage(byte[] data)
        {
            using (var image = Pfim.Pfim.FromStream(new MemoryStream(data)))
            {
                PixelFormat format;
                if (image.Format == Pfim.ImageFormat.Rgba32) format = PixelFormat.Format32bppArgb;
                else if (image.Format == Pfim.ImageFormat.Rgb24) format = PixelFormat.Format24bppRgb;
                else throw new NotSupportedException("DDS pixel format " + image.Format);

                var bitmap = new Bitmap(image.Width, image.Height, format);
                var bits = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, format);
                for (int y = 0; y < image.Height; y++)
                    Marshal.Copy(image.Data, y * image.Stride, bits.Scan0 + y * bits.Stride, Math.Min(image.Stride, bits.Stride));
                bitmap.UnlockBits(bits);
                images = new[] { bitmap };
            }
        }
    }
}
