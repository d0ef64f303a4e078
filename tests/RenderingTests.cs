/*
 * Checks that Texture.GetOverlay alpha-blends a half-transparent red image over an opaque blue one
 * and returns a bitmap sized like the first list entry.
 */
using System.Collections.Generic;
using System.Drawing;
using SolneNia.Rendering;
using Xunit;

namespace SolneNia.Tests
{
    public class RenderingTests
    {
        [Fact]
        public void J6_OverlayBlendsEachImageOverTheOnesBefore_AtTheFirstImagesSize()
        {
            var body = new Bitmap(4, 4);
            var part = new Bitmap(2, 2);
            using (var g = Graphics.FromImage(body)) g.Clear(Color.FromArgb(255, 0, 0, 200));
            using (var g = Graphics.FromImage(part)) g.Clear(Color.FromArgb(128, 200, 0, 0));

            var overlay = Texture.GetOverlay(new List<Bitmap> { body, part });

            // The 2x2 part must not shrink or grow the result.
            Assert.Equal(new Size(4, 4), overlay.Size);
            var pixel = overlay.GetPixel(2, 2);
            Assert.Equal(255, pixel.A);
            // Alpha 128 of 255 gives red about 200*128/255≈100 and blue about 200*127/255≈100,
            // with a tolerance of five for rounding.
            Assert.InRange(pixel.R, 95, 105);
            Assert.InRange(pixel.B, 95, 105);
        }
    }
}
