/*
 * GDI+ helpers that move images between encoded file bytes, interleaved raw pixel bytes and planar
 * byte planes. Decoding wraps the bytes in a MemoryStream for Bitmap or Image.FromStream. Pixel
 * access uses LockBits with Marshal.Copy. Resizing uses Graphics.DrawImage with TileFlipXY wrap
 * mode so border pixels are not blended with transparent black outside the source. Interleaved
 * results keep three bytes per pixel in GDI+ memory order, which is B, G, R. ResizeFloatsToPlanes
 * instead turns a single-channel float map into a gray bitmap, rescales it and returns three
 * consecutive planes.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace QuaraLor.OneShot3D
{
    public static class OnnxUtility
    {
        /// <summary>
        /// Decodes the entire image only to read its pixel dimensions.
        /// </summary>
        public static void GetImageSize(byte[] fileData, out int width, out int height)
        {
            using (var fs = new MemoryStream(fileData))
            {
                using (var image = new Bitmap(fs))
                {
                    width = image.Width;
                    height = image.Height;
                }
            }
        }

        public static void ReadDataFromImageFileStream(byte[] fileData, out byte[] imageData)
        {
            byte[] bytes = null;
            PixelFormat pixelFormat;
            int width, height, stride;
            using (var fs = new MemoryStream(fileData))
            {
                using (var image = new Bitmap(fs))
                {
                    width = image.Width;
                    height = image.Height;
                    pixelFormat = image.PixelFormat;
                    // Locks in the image's own pixel format so the bytes come out unconverted.
                    BitmapData data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.ReadOnly, image.PixelFormat);
                    stride = data.Stride;
                    // Each row occupies Stride bytes, which can exceed width times bytes per pixel
                    // because rows are padded.
                    bytes = new byte[data.Stride * image.Height];
                    Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                    image.UnlockBits(data);
                }
            }

            int outputChannel = 3;
            int inputChannel;
            // Any format other than 24bpp RGB is assumed to use four bytes per pixel.
            if (pixelFormat == PixelFormat.Format24bppRgb) inputChannel = 3;
            else inputChannel = 4;

            imageData = new byte[width * height * outputChannel];
            int pxlCount = width * height;
            for (int pxl = 0; pxl < pxlCount; ++pxl)
            {
                // Example: width 10, stride 32 and three channels put pixel 13 at row 1, column 3,
                // so src = 32 + 9 = 41.
                int src = pxl / width * stride + pxl % width * inputChannel;
                // Only the first three bytes of each pixel are copied, so a fourth byte is
                // dropped.
                imageData[pxl * outputChannel + 0] = bytes[src + 0];
                imageData[pxl * outputChannel + 1] = bytes[src + 1];
                imageData[pxl * outputChannel + 2] = bytes[src + 2];
            }
        }

        /// <summary>
        /// Builds a gray PNG from one byte per pixel, writing that byte to all three colour
        /// channels.
        /// </summary>
        public static byte[] ImageFileStreamFromByteData(byte[] imageData, int channel, int width, int height)
        {
            var image = new Bitmap(width, height);
            BitmapData data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            byte[] bytes = new byte[data.Stride * image.Height];
            int pxlCount = width * height;
            for (int pxl = 0; pxl < pxlCount; pxl++)
            {
                // The row offset uses the locked Stride so padded rows line up.
                int dst = pxl / width * data.Stride + pxl % width * 3;
                bytes[dst] = imageData[pxl];
                bytes[dst + 1] = imageData[pxl];
                bytes[dst + 2] = imageData[pxl];
            }
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            image.UnlockBits(data);
            byte[] fileData = null;
            using (var ms = new MemoryStream())
            {
                // Saving happens after UnlockBits so the written pixels are committed before PNG
                // encoding.
                image.Save(ms, ImageFormat.Png);
                fileData = ms.ToArray();
            }
            return fileData;
        }

        /// <summary>
        /// Rescales an encoded image to the given size and re-encodes it as PNG.
        /// </summary>
        public static byte[] ResizeImageFileStream(byte[] fileData, int width, int height)
        {
            Bitmap bmp = null;
            byte[] resultData = null;
            using (var fs = new MemoryStream(fileData))
            {
                using (var image = Image.FromStream(fs))
                {
                    // A Bitmap created from a width and height uses 32bpp ARGB.
                    bmp = new Bitmap(width, height);
                    using (var graphics = Graphics.FromImage(bmp))
                    {
                        using (var attribute = new ImageAttributes())
                        {
                            attribute.SetWrapMode(WrapMode.TileFlipXY);
                            graphics.DrawImage(image,
                                new Rectangle(0, 0, width, height),
                                0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attribute);
                        }
                    }
                }
            }

            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                resultData = ms.ToArray();
            }
            return resultData;
        }

        /// <summary>
        /// Rescales an encoded image and returns its pixels as interleaved three-byte pixels
        /// without re-encoding.
        /// </summary>
        public static byte[] ResizeImageFileStreamToBytes(byte[] fileData, int resizedWidth, int resizedHeight)
        {
            Bitmap bmp = null;
            using (var fs = new MemoryStream(fileData))
            {
                using (var image = Image.FromStream(fs))
                {
                    bmp = new Bitmap(resizedWidth, resizedHeight);
                    using (var graphics = Graphics.FromImage(bmp))
                    {
                        using (var attribute = new ImageAttributes())
                        {
                            attribute.SetWrapMode(WrapMode.TileFlipXY);
                            graphics.DrawImage(image,
                                new Rectangle(0, 0, resizedWidth, resizedHeight),
                                0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attribute);
                        }
                    }
                }
            }
            BitmapData bitmapData = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, bmp.PixelFormat);
            byte[] bytes = new byte[bitmapData.Stride * bmp.Height];
            Marshal.Copy(bitmapData.Scan0, bytes, 0, bytes.Length);
            bmp.UnlockBits(bitmapData);
            int outputChannel = 3;
            int inputChannel;
            // The target was created as 32bpp ARGB, so in practice this selects four bytes per
            // pixel.
            if (bmp.PixelFormat == PixelFormat.Format24bppRgb) inputChannel = 3;
            else inputChannel = 4;
            byte[] imageData = new byte[resizedWidth * resizedHeight * outputChannel];
            int pxlCount = resizedWidth * resizedHeight;
            for (int pxl = 0; pxl < pxlCount; ++pxl)
            {
                // Indexing ignores Stride, which holds for 4-byte pixels because their stride
                // equals width times 4. The bytes come out as B, G, R, matching
                // SetInputImageData's reversed read.
                imageData[pxl * outputChannel + 0] = bytes[pxl * inputChannel + 0];
                imageData[pxl * outputChannel + 1] = bytes[pxl * inputChannel + 1];
                imageData[pxl * outputChannel + 2] = bytes[pxl * inputChannel + 2];
            }
            return imageData;
        }

        /// <summary>
        /// Converts a float map of inWidth by inHeight into gray bytes, rescales it and returns R,
        /// G and B planes.
        /// </summary>
        public static byte[] ResizeFloatsToPlanes(float[] inputData, int inWidth, int inHeight, int resizedWidth, int resizedHeight)
        {
            int channel = 3;
            byte[] imageData = new byte[inWidth * inHeight * channel];
            int pxCount = inWidth * inHeight;
            for (int px = 0; px < pxCount; ++px)
            {
                // Scales by 255 and casts, which truncates. Example: 0.5 becomes 127.
                imageData[px * channel] = ((byte)(inputData[px] * 255));
                imageData[px * channel + 1] = ((byte)(inputData[px] * 255));
                imageData[px * channel + 2] = ((byte)(inputData[px] * 255));
            }
            var bmp = new Bitmap(inWidth, inHeight);
            // Locks as 24bpp RGB so each pixel matches the three bytes written per pixel.
            BitmapData data = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            Marshal.Copy(imageData, 0, data.Scan0, imageData.Length);
            bmp.UnlockBits(data);
            var resizedBitmap = new Bitmap(resizedWidth, resizedHeight);
            using (var graphics = Graphics.FromImage(resizedBitmap))
            {
                using (var attribute = new ImageAttributes())
                {
                    attribute.SetWrapMode(WrapMode.TileFlipXY);
                    graphics.DrawImage(bmp,
                        new Rectangle(0, 0, resizedWidth, resizedHeight),
                        0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, attribute);
                }
            }
            // The layout is planar: the whole R plane, then G, then B, each resizedWidth times
            // resizedHeight bytes.
            byte[] resultData = new byte[resizedWidth * resizedHeight * 3];
            for (int y = 0; y < resizedHeight; ++y)
            {
                for (int x = 0; x < resizedWidth; ++x)
                {
                    // Example: at 4 by 3, pixel x=1, y=2 has pos 9, so G goes to 21 and B to 33.
                    int pos = y * resizedWidth + x;
                    var color = resizedBitmap.GetPixel(x, y);
                    resultData[pos] = color.R;
                    resultData[pos + resizedWidth * resizedHeight] = color.G;
                    resultData[pos + 2 * resizedWidth * resizedHeight] = color.B;
                }
            }
            return resultData;
        }
    }
}
