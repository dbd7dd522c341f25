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
        [Fact]
        public void DepthEstimatorRefusesGpuUninitializedAndDisposedUse()
        {
            var estimator = new DepthEstimator();
            Assert.Throws<InvalidOperationException>(() => estimator.EstimateDepth(new byte[0], out _, out _));
            Assert.Throws<NotImplementedException>(() => estimator.Initialize(new byte[] { 1 }, true));
            Assert.False(DepthEstimator.CanUseGPU());
            estimator.Dispose();
            Assert.Throws<ObjectDisposedException>(() => estimator.Initialize(new byte[] { 1 }, false));
            Assert.Throws<ObjectDisposedException>(() => estimator.EstimateDepth(new byte[0], out _, out _));
            Assert.Throws<ObjectDisposedException>(() => estimator.Reset());
        }
    }
}
