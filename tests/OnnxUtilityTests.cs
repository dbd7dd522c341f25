/*
 * Checks the OnnxUtility image helpers on a 750-pixel-wide JPEG: size reading, BGR decoding,
 * conversion of a single-channel buffer to a PNG, and resizing.
 */
using System.Drawing;
using System.IO;
using QuaraLor.OneShot3D;
using Xunit;

namespace QuaraLorOneShot3D.Tests
{
    public class OnnxUtilityTests
    {
        /// <summary>
        /// JPEG compression shifts colours, so each channel gets a tolerance of 40.
        /// </summary>
        static void Near(int expected, int actual) => Assert.InRange(actual, expected - 40, expected + 40);

        [Fact]
        public void ImageHelpersKeepPixelsOfOddWidthRows()
        {
            // Each row is 750 x 3 = 2250 bytes, which is not a multiple of four, so row padding
            // would show up here.
            byte[] jpeg = Photo.Jpeg(750, 500, Color.Red, Color.Blue);
            OnnxUtility.GetImageSize(jpeg, out int width, out int height);
            Assert.Equal((750, 500), (width, height));

            OnnxUtility.ReadDataFromImageFileStream(jpeg, out byte[] bgr);
            Assert.Equal(750 * 500 * 3, bgr.Length);
            // Row 250 starts at 250 * 750 * 3 = 562500; the last pixel is 749 * 3 bytes further
            // on.
            int first = 250 * 750 * 3, last = first + 749 * 3;
            // Bytes are in BGR order, so offset 2 is red: red on the left, blue on the right.
            Near(0, bgr[first]); Near(255, bgr[first + 2]);
            Near(255, bgr[last]); Near(0, bgr[last + 2]);

            var red = new byte[750 * 500];
            for (int i = 0; i < red.Length; ++i) red[i] = bgr[i * 3 + 2];
            using (var png = new Bitmap(new MemoryStream(OnnxUtility.ImageFileStreamFromByteData(red, 3, 750, 500))))
            {
                Assert.Equal(Color.FromArgb(red[250 * 750], red[250 * 750], red[250 * 750]).ToArgb(), png.GetPixel(0, 250).ToArgb());
                Assert.Equal(Color.FromArgb(red[250 * 750 + 749], red[250 * 750 + 749], red[250 * 750 + 749]).ToArgb(), png.GetPixel(749, 250).ToArgb());
            }

            // Resizing to 123 x 45 is checked by reading the size of the re-encoded result.
            OnnxUtility.GetImageSize(OnnxUtility.ResizeImageFileStream(jpeg, 123, 45), out width, out height);
            Assert.Equal((123, 45), (width, height));
        }
    }
}
