/*
 * Builds test JPEGs in memory with System.Drawing, filling the left and right halves with two
 * colours.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace QuaraLorOneShot3D.Tests
{
    static class Photo
    {
        // A JPEG whose left half is one colour and right half another.
        public static byte[] Jpeg(int width, int height, Color left, Color right)
        {
            using (var bmp = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                using (var l = new SolidBrush(left)) g.FillRectangle(l, 0, 0, width / 2, height);
                // The right half starts at width / 2 and spans width - width / 2, so an odd width
                // of 101 gives halves of 50 and 51 pixels.
                using (var r = new SolidBrush(right)) g.FillRectangle(r, width / 2, 0, width - width / 2, height);
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }
}
