using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace SolneNia.Rendering
{
    public static class Texture
    {
        /// <summary>A new image with each image drawn over the ones before it, alpha kept, at the first image's size.</summary>
        public static Bitmap GetOverlay(List<Bitmap> images)
        {
            var overlay = new Bitmap(images[0].Width, images[0].Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(overlay))
                foreach (var image in images)
                    g.DrawImage(image, 0, 0, overlay.Width, overlay.Height);
            return overlay;
        }
    }
}
