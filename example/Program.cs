/*
 * Reads the photo named by the first argument, copies it into unmanaged memory and calls the
 * pointer-based entry points of the background remover and the depth estimator, as a native host
 * would. The mask buffer is sized from the photo's own pixel count, while the depth buffer has a
 * fixed size. Either call returning zero or less ends the run with exit code 1. Otherwise the mask
 * is written as mask.png beside the input photo. All three buffers are freed in the finally block
 * on every path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using QuaraLor.OneShot3D;

namespace Example
{
    // Does the native host's part: the photo and the result buffers in unmanaged memory.
    static class Program
    {
        static int Main(string[] args)
        {
            byte[] photo = File.ReadAllBytes(args[0]);
            int photoPixels = 0;
            try
            {
                OnnxUtility.GetImageSize(photo, out int photoWidth, out int photoHeight);
                photoPixels = photoWidth * photoHeight;
            }
            catch (ArgumentException) { } // no image: the libraries answer 0 below

            IntPtr jpeg = Marshal.AllocHGlobal(photo.Length);
            // Three bytes per photo pixel holds the mask's three planes; the remover can return a
            // smaller mask, as the 2000 x 1200 test photo gives 1000 x 600.
            IntPtr mask = Marshal.AllocHGlobal(3 * photoPixels);
            IntPtr depth = Marshal.AllocHGlobal(2 * 750 * 500);
            try
            {
                Marshal.Copy(photo, 0, jpeg, photo.Length);

                uint maskWidth = 0;
                int maskBytes = TdsBackgroundRemover.BackgroundRemoveW(jpeg, (uint)photo.Length, mask, ref maskWidth);
                if (maskBytes <= 0)
                {
                    Console.Error.WriteLine($"BackgroundRemoveW failed: {maskBytes}");
                    return 1;
                }
                // The result is three planes of width times height bytes, so a 400 x 300 mask
                // gives 360000 / 3 / 400 = 300.
                int maskHeight = maskBytes / 3 / (int)maskWidth;
                Console.WriteLine($"mask: {maskWidth} x {maskHeight}, {maskBytes} bytes");

                uint depthWidth = 0;
                // The false argument is the DPRAW flag; the result counts pixels, not bytes, hence
                // the sizeof(ushort) below.
                int depthPixels = TdsDes.DepthEstimateW(jpeg, (uint)photo.Length, false, depth, ref depthWidth);
                if (depthPixels <= 0)
                {
                    Console.Error.WriteLine($"DepthEstimateW failed: {depthPixels}");
                    return 1;
                }
                Console.WriteLine($"depth: {depthWidth} x {depthPixels / depthWidth}, {depthPixels * sizeof(ushort)} bytes");

                byte[] maskData = new byte[maskBytes];
                Marshal.Copy(mask, maskData, 0, maskBytes);
                string maskPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), "mask.png");
                File.WriteAllBytes(maskPath, OnnxUtility.ImageFileStreamFromByteData(maskData, 3, (int)maskWidth, maskHeight));
                Console.WriteLine($"wrote {maskPath}");
                return 0;
            }
            finally
            {
                Marshal.FreeHGlobal(jpeg);
                Marshal.FreeHGlobal(mask);
                Marshal.FreeHGlobal(depth);
            }
        }
    }
}
