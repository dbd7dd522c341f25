/*
 * Tests the background remover on a synthetic JPEG that is white on the left and black on the
 * right. The managed call must give three identical planes at the photo size. The pointer call
 * must copy the same bytes into a host buffer and return 0 for truncated input. Wide photos must
 * be halved, and Load must overwrite preset parameter values.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using QuaraLor.OneShot3D;
using Xunit;

namespace QuaraLorOneShot3D.Tests
{
    public class BackgroundRemoverTests
    {
        static readonly byte[] Bright = Photo.Jpeg(400, 300, Color.White, Color.Black);

        [Fact]
        public void BackgroundRemoveGivesThreeEqualPlanesOfPhotoSize()
        {
            new TdsBackgroundRemover().BackgroundRemove(Bright, out byte[] mask, out uint width);

            int plane = 400 * 300;
            Assert.Equal(400u, width);
            Assert.Equal(3 * plane, mask.Length);
            // Compares the second plane with the first; the next line compares the third.
            Assert.Equal(mask.Take(plane), mask.Skip(plane).Take(plane));
            Assert.Equal(mask.Take(plane), mask.Skip(2 * plane));
            // Row 150 at column 20 lies in the white half and column 380 in the black half; the
            // gap must exceed 100.
            Assert.True(mask[150 * 400 + 20] > mask[150 * 400 + 380] + 100, "the bright half gives the brighter mask");
        }

        [Fact]
        public void BackgroundRemoveWCopiesMaskIntoHostBuffer()
        {
            new TdsBackgroundRemover().BackgroundRemove(Bright, out byte[] expected, out _);
            IntPtr jpeg = Marshal.AllocHGlobal(Bright.Length), output = Marshal.AllocHGlobal(expected.Length);
            try
            {
                Marshal.Copy(Bright, 0, jpeg, Bright.Length);
                uint width = 0;
                Assert.Equal(expected.Length, TdsBackgroundRemover.BackgroundRemoveW(jpeg, (uint)Bright.Length, output, ref width));
                Assert.Equal(400u, width);
                var copied = new byte[expected.Length];
                Marshal.Copy(output, copied, 0, copied.Length);
                Assert.Equal(expected, copied);

                // Only the first 100 bytes of the JPEG are passed, which cannot be decoded, so 0
                // comes back.
                Assert.Equal(0, TdsBackgroundRemover.BackgroundRemoveW(jpeg, 100, output, ref width));
            }
            finally
            {
                Marshal.FreeHGlobal(jpeg);
                Marshal.FreeHGlobal(output);
            }
        }

        [Fact]
        public void BackgroundRemoveHalvesPhotoOfTwoThousandPixels()
        {
            new TdsBackgroundRemover().BackgroundRemove(Photo.Jpeg(2000, 1200, Color.White, Color.Black), out byte[] mask, out uint width);

            Assert.Equal(1000u, width);
            // 2000 x 1200 halved is 1000 x 600, times three planes is 1800000 bytes.
            Assert.Equal(3 * 1000 * 600, mask.Length);
        }

        [Fact]
        public void LoadReadsSettingsEmbeddedInLibrary()
        {
            // Values that Load must replace are preset here, so each assertion shows a value read
            // from the library.
            var parameter = new OnnxInferenceParameter { ExecutionProviders = ExecutionProviders.DirectX, Std = new float[0], Mean = new float[0] };
            parameter.Load();

            Assert.Equal(ExecutionProviders.CPU, parameter.ExecutionProviders);
            Assert.Equal(new[] { 0.229f, 0.224f, 0.225f }, parameter.Std);
            Assert.Equal(new[] { 0.485f, 0.456f, 0.406f }, parameter.Mean);
        }
    }
}
