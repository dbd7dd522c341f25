/*
 * Tests depth estimation both through TdsDes, which rescales the photo, and through
 * DepthEstimator, which keeps the input size. TdsDes must spread depth over the full 16-bit range
 * with the bright half deeper. Its pointer call must copy the same values to a host buffer.
 * DepthEstimator must report status messages and refuse wrong use in a fixed order. The tests also
 * cover reading height and width from several output tensor layouts, and a uniform photo giving
 * zero depth.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DepthEstimationLib;
using QuaraLor.OneShot3D;
using Xunit;

namespace QuaraLorOneShot3D.Tests
{
    public class DepthTests
    {
        static readonly byte[] Landscape = Photo.Jpeg(900, 600, Color.White, Color.Black);

        static byte[] EmbeddedModel()
        {
            // DepthEstimator takes model bytes rather than a path, so the ONNX model embedded in
            // the TdsDes assembly is read here.
            using (var s = typeof(TdsDes).Assembly.GetManifestResourceStream("TdsDes.model.TdsDes.onnx"))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        [Fact]
        public void DepthEstimateGivesLandscapeDepthSpreadOverU16()
        {
            // 900 x 600 scales to 750 x 500, a factor of 1.2 on each side.
            new TdsDes().DepthEstimate(Landscape, false, out ushort[] depth, out uint width);

            Assert.Equal(750u, width);
            Assert.Equal(750 * 500, depth.Length);
            // The minimum is 0 and the maximum 65535, so the values are stretched over the whole
            // ushort range.
            Assert.Equal(0, depth.Min(d => (int)d));
            Assert.Equal(65535, depth.Max(d => (int)d));
            // Row 250, column 10 is in the white half; column 740 is in the black half.
            Assert.True(depth[250 * 750 + 10] > depth[250 * 750 + 740], "the bright half is deeper");
        }

        [Fact]
        public void DepthEstimateWCopiesDepthIntoHostBuffer()
        {
            IntPtr jpeg = Marshal.AllocHGlobal(Landscape.Length), output = Marshal.AllocHGlobal(750 * 500 * 2);
            try
            {
                Marshal.Copy(Landscape, 0, jpeg, Landscape.Length);
                uint width = 0;
                Assert.Equal(750 * 500, TdsDes.DepthEstimateW(jpeg, (uint)Landscape.Length, false, output, ref width));
                Assert.Equal(750u, width);
                new TdsDes().DepthEstimate(Landscape, false, out ushort[] expected, out _);
                // Marshal.Copy has no ushort overload, so shorts are copied and cast back bit for
                // bit.
                var copied = new short[expected.Length];
                Marshal.Copy(output, copied, 0, copied.Length);
                Assert.Equal(expected, copied.Select(v => (ushort)v));

                Assert.Equal(0, TdsDes.DepthEstimateW(jpeg, 100, false, output, ref width));
            }
            finally
            {
                Marshal.FreeHGlobal(jpeg);
                Marshal.FreeHGlobal(output);
            }
        }

        [Fact]
        public void DepthEstimatorEstimatesAtInputSizeAndReportsStatus()
        {
            var messages = new List<string>();
            using (var estimator = new DepthEstimator())
            {
                estimator.StatusUpdated += (s, m) => messages.Add(m);
                estimator.Initialize(EmbeddedModel(), false);
                // Unlike TdsDes, the estimator keeps the 100 x 60 input size.
                estimator.EstimateDepth(Photo.Jpeg(100, 60, Color.White, Color.Black), out ushort[] depth, out uint width);

                Assert.Equal(100u, width);
                Assert.Equal(100 * 60, depth.Length);
                Assert.True(depth[30 * 100 + 5] > depth[30 * 100 + 95]);
            }
            Assert.Contains("DepthEstimationLib: Initialize completed OnnxRuntime.", messages);
            Assert.Contains("DepthEstimationLib: Estimate depth.", messages);
        }

        [Fact]
        public void DepthEstimatorRefusesGpuUninitializedAndDisposedUse()
        {
            var estimator = new DepthEstimator();
            // Estimating before Initialize is refused, and asking for the GPU is not implemented.
            Assert.Throws<InvalidOperationException>(() => estimator.EstimateDepth(Landscape, out _, out _));
            Assert.Throws<NotImplementedException>(() => estimator.Initialize(new byte[] { 1 }, true));
            Assert.False(DepthEstimator.CanUseGPU());
            estimator.Dispose();
            // After Dispose every call, even Reset, throws ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => estimator.Initialize(new byte[] { 1 }, false));
            Assert.Throws<ObjectDisposedException>(() => estimator.EstimateDepth(Landscape, out _, out _));
            Assert.Throws<ObjectDisposedException>(() => estimator.Reset());
        }

        /// <summary>
        /// Each layout holds a height of 60 and a width of 100; the 1s are batch or channel axes in
        /// different positions.
        /// </summary>
        [Theory]
        [InlineData(new[] { 1, 1, 60, 100 })]
        [InlineData(new[] { 1, 60, 100, 1 })]
        [InlineData(new[] { 1, 60, 100 })]
        [InlineData(new[] { 60, 100, 1 })]
        public void GetHWFromShapeReadsEachOutputLayout(int[] shape)
        {
            Assert.Equal((60, 100), DPTImageProcessor.GetHWFromShape(shape));
        }

        [Theory]
        [InlineData(300, 400, false, 500, 750)] // portrait
        [InlineData(800, 480, true, 100, 60)]   // DPRAW: an eighth of each side
        public void DepthEstimateResizesPortraitAndDpraw(int w, int h, bool isDPRAW, int expectedW, int expectedH)
        {
            new TdsDes().DepthEstimate(Photo.Jpeg(w, h, Color.White, Color.Black), isDPRAW, out ushort[] depth, out uint width);

            Assert.Equal((uint)expectedW, width);
            Assert.Equal(expectedW * expectedH, depth.Length);
        }

        [Fact]
        public void DepthOfOneColourPhotoIsAllZero()
        {
            using (var estimator = new DepthEstimator())
            {
                estimator.Initialize(EmbeddedModel(), false);
                estimator.EstimateDepth(Photo.Jpeg(96, 64, Color.Gray, Color.Gray), out ushort[] depth, out _);

                Assert.Equal(96 * 64, depth.Length);
                Assert.All(depth, d => Assert.Equal(0, d));
            }
        }
    }
}
