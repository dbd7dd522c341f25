/*
 * Turns decoded bitmaps into float tensors for a depth model, and turns the model's float output
 * back into a 16-bit depth map. On the input side, it reads 32bpp pixels into [0,1] RGB floats in
 * planar (CHW) or interleaved (HWC) order, picks an output size near a target rounded to a
 * multiple, resizes with a bicubic kernel, and applies a per-channel mean and std. On the output
 * side, it accepts several depth tensor shapes, copies out the H×W plane, resizes it with
 * half-pixel bicubic sampling and min-max scales it to 0–65535. The class keeps no state; each
 * method works only on its arguments and the buffers the caller supplies.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;

namespace DepthEstimationLib
{
    internal static class DPTImageProcessor
    {
        // Resize strategy used by ComputeAspectMultipleSize
        public enum ResizeMethod
        {
            /// <summary>
            /// LowerBound scales so both sides reach at least the target, UpperBound scales so
            /// neither side exceeds it, and Minimal uses whichever axis scale is closest to 1, so
            /// the image changes least.
            /// </summary>
            LowerBound = 0,
            UpperBound = 1,
            Minimal = 2
        }

        /// <summary>
        /// NCHW stores three full channel planes one after another; NHWC stores three consecutive
        /// values per pixel.
        /// </summary>
        public enum TensorLayout
        {
            NCHW = 0,
            NHWC = 1
        }

        // Convert 32bpp ARGB bitmap into CHW float32 tensor [0,1] with R,G,B planes (RGB order).
        public static unsafe void ToCHW_F32_0to1_From32bpp(Bitmap bmp32, float[] dst)
        {
            var rect = new Rectangle(0, 0, bmp32.Width, bmp32.Height);
            // Locking as Format32bppArgb gives four bytes per pixel, stored in memory as B,G,R,A,
            // which is why the reads below take byte 2 as red and byte 0 as blue; alpha is
            // ignored.
            var data = bmp32.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte* basePtr = (byte*)data.Scan0;
                int stride = data.Stride;
                int H = bmp32.Height;
                int W = bmp32.Width;
                int HW = H * W;
                // dst must hold at least 3·W·H floats: the R plane fills [0,HW), G fills [HW,2HW)
                // and B fills [2HW,3HW).
                int rOff = 0, gOff = HW, bOff = HW * 2;
                const float inv255 = 1.0f / 255.0f;

                for (int y = 0; y < H; y++)
                {
                    // Rows are addressed through Stride rather than W·4, because a locked row may
                    // be padded past its pixel bytes.
                    byte* row = basePtr + y * stride;
                    int pix = y * W;

                    for (int x = 0; x < W; x++)
                    {
                        int px = x * 4;
                        byte Bv = row[px + 0];
                        byte Gv = row[px + 1];
                        byte Rv = row[px + 2];
                        int p = pix + x;

                        dst[rOff + p] = Rv * inv255;
                        dst[gOff + p] = Gv * inv255;
                        dst[bOff + p] = Bv * inv255;
                    }
                }
            }
            finally
            {
                // UnlockBits runs in finally, so the bitmap is released even if dst is too short
                // and an index throws.
                bmp32.UnlockBits(data);
            }
        }

        /// <summary>
        /// Reads pixels the same way as ToCHW_F32_0to1_From32bpp, but writes interleaved R,G,B
        /// triples; pixel (x,y) lands at (y·W+x)·3, so dst needs 3·W·H floats.
        /// </summary>
        public static unsafe void ToHWC_F32_0to1_From32bpp(Bitmap bmp32, float[] dst)
        {
            var rect = new Rectangle(0, 0, bmp32.Width, bmp32.Height);
            var data = bmp32.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte* basePtr = (byte*)data.Scan0;
                int stride = data.Stride;
                int H = bmp32.Height;
                int W = bmp32.Width;
                const float inv255 = 1.0f / 255.0f;

                for (int y = 0; y < H; y++)
                {
                    byte* row = basePtr + y * stride;
                    for (int x = 0; x < W; x++)
                    {
                        int px = x * 4;
                        byte Bv = row[px + 0];
                        byte Gv = row[px + 1];
                        byte Rv = row[px + 2];

                        int baseIdx = (y * W + x) * 3;
                        dst[baseIdx + 0] = Rv * inv255;
                        dst[baseIdx + 1] = Gv * inv255;
                        dst[baseIdx + 2] = Bv * inv255;
                    }
                }
            }
            finally
            {
                bmp32.UnlockBits(data);
            }
        }

        /// <summary>
        /// Batch and channel are 1 in every accepted shape, so the flat buffer is already row-major
        /// H×W and each case is a straight copy of the first H·W values; only where H and W are
        /// read from differs. Rank 2 is taken as [H,W]; any other rank, or a 3D or 4D shape that
        /// fails both checks, throws NotSupportedException.
        /// </summary>
        public static void ExtractDepthHW_F32(ReadOnlySpan<float> buf, int[] dims, out float[] hw, out int H, out int W)
        {
            if (dims.Length == 4)
            {
                if (dims[1] == 1) // [1,1,H,W]
                {
                    H = dims[2]; W = dims[3];
                    hw = new float[H * W];
                    for (int h = 0; h < H; h++)
                    {
                        int srcRow = h * W, dstRow = h * W;
                        for (int w = 0; w < W; w++)
                            hw[dstRow + w] = buf[srcRow + w];
                    }
                    return;
                }
                if (dims[3] == 1) // [1,H,W,1]
                {
                    H = dims[1]; W = dims[2];
                    hw = new float[H * W];

                    for (int h = 0; h < H; h++)
                    {
                        for (int w = 0; w < W; w++)
                        {
                            hw[h * W + w] = buf[h * W + w];
                        }
                    }
                    return;
                }
                throw new NotSupportedException("Unexpected 4D output shape.");
            }

            if (dims.Length == 3)
            {
                if (dims[0] == 1) // [1,H,W]
                {
                    H = dims[1]; W = dims[2];
                    hw = new float[H * W];
                    for (int h = 0; h < H; h++)
                    {
                        int srcRow = h * W, dstRow = h * W;
                        for (int w = 0; w < W; w++)
                            hw[dstRow + w] = buf[srcRow + w];
                    }
                    return;
                }
                if (dims[2] == 1) // [H,W,1]
                {
                    H = dims[0]; W = dims[1];
                    hw = new float[H * W];
                    for (int h = 0; h < H; h++)
                        for (int w = 0; w < W; w++)
                            hw[h * W + w] = buf[(h * W + w)];
                    return;
                }
                throw new NotSupportedException("Unexpected 3D output shape.");
            }

            if (dims.Length == 2)
            {
                H = dims[0]; W = dims[1];
                // Rank 2 copies the entire span, so hw's length is the span's length rather than
                // H·W.
                hw = buf.ToArray();
                return;
            }

            throw new NotSupportedException("Unsupported output tensor rank.");
        }

        /// <summary>
        /// Resizes a single-channel float image with a 4×4 cubic kernel, mapping destination pixel
        /// centres to source coordinates by the half-pixel rule; taps outside the source are
        /// clamped to the nearest edge pixel.
        /// </summary>
        public static float[] BicubicResize_F32_AlignCornersFalse_HalfPixel(
            float[] src, int srcW, int srcH, int dstW, int dstH)
        {
            var dst = new float[dstW * dstH];

            double scaleX = (double)srcW / dstW;
            double scaleY = (double)srcH / dstH;

            for (int y = 0; y < dstH; y++)
            {
                // Example: srcH 384 and dstH 500 give scaleY 0.768, so y=0 maps to fy =
                // 0.5·0.768−0.5 = −0.116, y0 = −1 and dy = 0.884; tap rows −2..1 clamp to rows
                // 0,0,0,1.
                double fy = (y + 0.5) * scaleY - 0.5;
                int y0 = (int)Math.Floor(fy);
                double dy = fy - y0;

                for (int x = 0; x < dstW; x++)
                {
                    double fx = (x + 0.5) * scaleX - 0.5;
                    int x0 = (int)Math.Floor(fx);
                    double dx = fx - x0;

                    double acc = 0.0;
                    double wsum = 0.0;
                    for (int m = -1; m <= 2; m++)
                    {
                        int yy = Clamp(y0 + m, 0, srcH - 1);
                        // The kernel argument is the signed distance from the sample point to tap
                        // row y0+m, which equals m−dy.
                        double wy = CubicWeight(m - dy);
                        for (int n = -1; n <= 2; n++)
                        {
                            int xx = Clamp(x0 + n, 0, srcW - 1);
                            double wx = CubicWeight(n - dx);

                            double w = wx * wy;
                            acc += w * src[yy * srcW + xx];
                            wsum += w;
                        }
                    }
                    // Dividing by the sum renormalizes the 16 weights; a zero sum writes 0.
                    dst[y * dstW + x] = (float)(wsum != 0 ? acc / wsum : 0.0);
                }
            }
            return dst;
        }

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

        /// <summary>
        /// Piecewise cubic with a = −0.5: weight 1 at distance 0, 0 at distances 1 and 2 and
        /// beyond, and small negative lobes between 1 and 2; for example, distance 0.5 gives 0.5625
        /// and distance 1.5 gives −0.0625.
        /// </summary>
        private static double CubicWeight(double x)
        {
            x = Math.Abs(x);
            if (x <= 1.0) return 1.5 * x * x * x - 2.5 * x * x + 1.0;
            if (x < 2.0) return -0.5 * x * x * x + 2.5 * x * x - 4.0 * x + 2.0;
            return 0.0;
        }

        /// <summary>
        /// Maps the finite range of src linearly onto 0..65535, skipping NaN when finding the
        /// extremes and writing 0 for it. Example: values from 2 to 6 give scale 65535/4 =
        /// 16383.75, so 3 becomes (1·16383.75+0.5) truncated = 16384.
        /// </summary>
        public static ushort[] MinMaxNormalizeToU16(float[] src)
        {
            double vmin = double.MaxValue, vmax = double.MinValue;
            for (int i = 0; i < src.Length; i++)
            {
                double v = src[i];
                if (double.IsNaN(v)) continue;
                if (v < vmin) vmin = v;
                if (v > vmax) vmax = v;
            }

            // If every value is NaN, the extremes keep their start values and their difference is
            // negative. That case, an infinite extreme, or a range of at most 1e-7 all return an
            // all-zero array of the same length.
            if (double.IsNaN(vmin) || double.IsInfinity(vmin) ||
                double.IsNaN(vmax) || double.IsInfinity(vmax) ||
                (vmax - vmin) <= 1e-7)
                return new ushort[src.Length];

            double scale = 65535.0 / (vmax - vmin);
            var dst = new ushort[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                double v = src[i];
                if (double.IsNaN(v)) { dst[i] = 0; continue; }
                // Adding 0.5 before the int cast rounds the non-negative result to nearest; the
                // clamp catches rounding past 65535 at the top of the range.
                int vv = (int)((v - vmin) * scale + 0.5);
                if (vv < 0) vv = 0; else if (vv > 65535) vv = 65535;
                dst[i] = (ushort)vv;
            }
            return dst;
        }

        // C# version of compute_aspect_multiple_size
        public static (int newW, int newH) ComputeAspectMultipleSize(
            int srcW, int srcH, int targetW, int targetH,
            bool keepAspect = true, int multipleOf = 32,
            ResizeMethod method = ResizeMethod.Minimal)
        {
            // With keepAspect, one axis scale is copied onto the other according to method.
            // Example: 750×500 to 384×384 gives scaleX 0.512 and scaleY 0.768. LowerBound and
            // Minimal both keep 0.768, yielding 576×384, while UpperBound keeps 0.512, yielding
            // 384×256.
            double scaleY = (double)targetH / srcH;
            double scaleX = (double)targetW / srcW;

            if (keepAspect)
            {
                switch (method)
                {
                    case ResizeMethod.LowerBound:
                        if (scaleX > scaleY) scaleY = scaleX;
                        else scaleX = scaleY;
                        break;

                    case ResizeMethod.UpperBound:
                        if (scaleX < scaleY) scaleY = scaleX;
                        else scaleX = scaleY;
                        break;

                    case ResizeMethod.Minimal:
                        if (Math.Abs(1.0 - scaleX) < Math.Abs(1.0 - scaleY)) scaleY = scaleX;
                        else scaleX = scaleY;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(method), method, "Unsupported resize method.");
                }
            }

            double newH = scaleY * srcH;
            double newW = scaleX * srcW;

            int outH, outW;
            // This rounding step depends on method even when keepAspect is false, in which case
            // each axis was scaled to its own target.
            switch (method)
            {
                case ResizeMethod.LowerBound:
                    outH = Constrain(newH, multipleOf: multipleOf, minVal: targetH);
                    outW = Constrain(newW, multipleOf: multipleOf, minVal: targetW);
                    break;

                case ResizeMethod.UpperBound:
                    outH = Constrain(newH, multipleOf: multipleOf, maxVal: targetH);
                    outW = Constrain(newW, multipleOf: multipleOf, maxVal: targetW);
                    break;

                case ResizeMethod.Minimal:
                    outH = Constrain(newH, multipleOf: multipleOf);
                    outW = Constrain(newW, multipleOf: multipleOf);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(method), method, "Unsupported resize method.");
            }

            // Returned as (width, height).
            return (outW, outH);
        }

        /// <summary>
        /// Rounds x to the nearest multiple, rounds down instead when that exceeds maxVal, and
        /// rounds up when it falls below minVal. MathF.Round sends halves to even, so with multiple
        /// 32 an x of 48 gives 64 and an x of 80 also gives 64.
        /// </summary>
        public static int ConstrainToMultipleOf(float x, int multiple = 32, int? minVal = null, int? maxVal = null)
        {
            int y = (int)(MathF.Round(x / multiple) * multiple);

            if (maxVal.HasValue && y > maxVal.Value)
                y = (int)(MathF.Floor(x / multiple) * multiple);

            if (minVal.HasValue && y < minVal.Value)
                y = (int)(MathF.Ceiling(x / multiple) * multiple);

            // A result under 1 is raised to one multiple; for example, x = 10 with multiple 32
            // rounds to 0 and becomes 32.
            if (y < 1) y = multiple;

            return y;
        }

        /// <summary>
        /// Both axes take whichever target scale is closer to 1, each side is rounded to the
        /// multiple, and the interleaved RGB buffer is resampled to that size. Example: 750×500
        /// with the 384 defaults keeps scale 0.768 and returns 576×384.
        /// </summary>
        public static (float[] resized, int targetW, int targetH) ResizeMinimalToMultiple(
            float[] srcNHWC, int srcW, int srcH,
            int targetW = 384, int targetH = 384, int multiple = 32)
        {
            // Minimalスケール
            float scaleH = (float)targetH / srcH;
            float scaleW = (float)targetW / srcW;
            if (MathF.Abs(1f - scaleW) < MathF.Abs(1f - scaleH)) scaleH = scaleW; else scaleW = scaleH;

            // 倍数に丸め
            int outH = ConstrainToMultipleOf(scaleH * srcH, multiple);
            int outW = ConstrainToMultipleOf(scaleW * srcW, multiple);

            var resized = ResizeFloatBicubicNHWC(srcNHWC, srcW, srcH, outW, outH);
            return (resized, outW, outH);
        }

        /// <summary>
        /// Applies the same a = −0.5 cubic kernel and half-pixel mapping as
        /// BicubicResize_F32_AlignCornersFalse_HalfPixel, in float, to three interleaved channels;
        /// src must hold 3·srcW·srcH values.
        /// </summary>
        public static float[] ResizeFloatBicubicNHWC(float[] src, int srcW, int srcH, int dstW, int dstH)
        {
            static float Cubic(float ah)
            {
                float a = MathF.Abs(ah);
                if (a <= 1f) return ((1.5f * a - 2.5f) * a * a) + 1f;
                if (a < 2f) return (((-0.5f) * a + 2.5f) * a - 4f) * a + 2f;
                return 0f;
            }

            const int C = 3;
            var dst = new float[dstW * dstH * C];

            float scaleX = (float)srcW / dstW;
            float scaleY = (float)srcH / dstH;

            for (int y = 0; y < dstH; y++)
            {
                float sy = (y + 0.5f) * scaleY - 0.5f;
                int y0 = (int)MathF.Floor(sy);

                for (int x = 0; x < dstW; x++)
                {
                    float sx = (x + 0.5f) * scaleX - 0.5f;
                    int x0 = (int)MathF.Floor(sx);

                    float r = 0, g = 0, b = 0, wsum = 0;

                    for (int dy = -1; dy <= 2; dy++)
                    {
                        int yy = ClampInt(y0 + dy, 0, srcH - 1);
                        // sy−(y0+dy) is the distance from the sample point to this tap row; edge
                        // taps read clamped pixels but keep the weight of their unclamped
                        // position.
                        float wy = Cubic(sy - (y0 + dy));
                        for (int dx = -1; dx <= 2; dx++)
                        {
                            int xx = ClampInt(x0 + dx, 0, srcW - 1);
                            float wx = Cubic(sx - (x0 + dx));
                            float w = wy * wx;

                            int i = (yy * srcW + xx) * C;
                            r += w * src[i + 0];
                            g += w * src[i + 1];
                            b += w * src[i + 2];
                            wsum += w;
                        }
                    }

                    int o = (y * dstW + x) * C;
                    // A zero weight sum leaves the accumulations unscaled instead of dividing by
                    // zero.
                    float invW = wsum != 0 ? 1f / wsum : 1f;
                    dst[o + 0] = r * invW;
                    dst[o + 1] = g * invW;
                    dst[o + 2] = b * invW;
                }
            }

            return dst;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int ClampInt(int value, int min, int max)
            => value < min ? min : (value > max ? max : value);

        /// <summary>
        /// Resizes through GDI+ instead of the float path, taking its size from
        /// ComputeAspectMultipleSize; the caller owns the returned bitmap and must dispose it.
        /// </summary>
        public static Bitmap ResizeBitmapAspectMultiple(
            Bitmap source, int targetW, int targetH, bool keepAspectRatio = true,
            int multipleOf = 32, ResizeMethod method = ResizeMethod.Minimal)
        {
            var (newW, newH) = ComputeAspectMultipleSize(
                source.Width, source.Height, targetW, targetH, keepAspectRatio, multipleOf, method);

            var resized = new Bitmap(newW, newH);
            using (Graphics g = Graphics.FromImage(resized))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.DrawImage(source, 0, 0, newW, newH);
            }
            return resized;
        }

        /// <summary>
        /// Applies (v − mean[c]) / std[c] to every value in place; layout only decides whether
        /// channel c is found at stride 3 (NHWC) or in the c-th plane of H·W values (NCHW). With
        /// mean and std 0.5, [0,1] maps to [−1,1]; for example, 0.25 becomes −0.5.
        /// </summary>
        public static void NormalizeInPlace(float[] buf, TensorLayout layout,
    float[] mean, float[] std, int H, int W)
        {
            if (mean == null || std == null || mean.Length != 3 || std.Length != 3)
                throw new ArgumentException("mean/std must be length 3 arrays.");

            if (layout == TensorLayout.NHWC)
            {
                int HW = H * W;
                for (int i = 0; i < HW; i++)
                {
                    int j = i * 3;
                    buf[j + 0] = (buf[j + 0] - mean[0]) / std[0];
                    buf[j + 1] = (buf[j + 1] - mean[1]) / std[1];
                    buf[j + 2] = (buf[j + 2] - mean[2]) / std[2];
                }
            }
            else // NCHW
            {
                int hw = H * W;
                int r = 0, g = hw, b = hw * 2;
                for (int i = 0; i < hw; i++)
                {
                    buf[r + i] = (buf[r + i] - mean[0]) / std[0];
                    buf[g + i] = (buf[g + i] - mean[1]) / std[1];
                    buf[b + i] = (buf[b + i] - mean[2]) / std[2];
                }
            }
        }


        /// <summary>
        /// Returns (height, width) from the same positions that ExtractDepthHW_F32 reads, without
        /// checking the remaining dimensions.
        /// </summary>
        public static (int h, int w) GetHWFromShape(IReadOnlyList<int> shape)
        {
            if (shape.Count == 4) return shape[1] == 1 ? (shape[2], shape[3]) : (shape[1], shape[2]);  // [1,1,H,W] or [1,H,W,1]
            if (shape.Count == 3) return shape[0] == 1 ? (shape[1], shape[2]) : (shape[0], shape[1]);  // [1,H,W] or [H,W,1]
            if (shape.Count == 2) return (shape[0], shape[1]);
            throw new InvalidOperationException("Unsupported output shape: [" + string.Join(",", shape) + "]");
        }

        /// <summary>
        /// Min-max scales the first h·w values of src to 0..65535. A constant input, an empty one
        /// (h·w = 0, where the extremes keep their start values) or an infinite extreme returns all
        /// zeros.
        /// </summary>
        public static ushort[] CollapseToHW_U16FromF32(ReadOnlySpan<float> src, int h, int w)
        {
            int n = h * w;
            var hwOut = new ushort[n];

            float vmin = float.MaxValue, vmax = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                float v = src[i];
                if (v < vmin) vmin = v;
                if (v > vmax) vmax = v;
            }
            if (vmax <= vmin || float.IsInfinity(vmin) || float.IsInfinity(vmax))
            {
                Array.Clear(hwOut, 0, hwOut.Length);
                return hwOut;
            }

            float scale = 65535.0f / (vmax - vmin);
            for (int i = 0; i < n; i++)
            {
                float v = (src[i] - vmin) * scale;
                if (v < 0) v = 0; else if (v > 65535) v = 65535;
                // v is already within [0,65535], so adding 0.5 and truncating rounds to nearest
                // without leaving the ushort range.
                hwOut[i] = (ushort)(v + 0.5f);
            }
            return hwOut;
        }

        /// <summary>
        /// Double-precision counterpart of ConstrainToMultipleOf, used by
        /// ComputeAspectMultipleSize. minVal defaults to 0 and there is no floor of one multiple,
        /// so x = 10 with multipleOf 32 and no bounds yields 0.
        /// </summary>
        private static int Constrain(double x, int multipleOf = 32, int minVal = 0, int? maxVal = null)
        {
            int y = (int)(Math.Round(x / multipleOf) * multipleOf);
            if (maxVal.HasValue && y > maxVal.Value)
                y = (int)(Math.Floor(x / multipleOf) * multipleOf);
            if (y < minVal)
                y = (int)(Math.Ceiling(x / multipleOf) * multipleOf);
            return y;
        }
    }
}
