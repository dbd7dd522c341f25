/*
 * Exposes depth estimation to native callers. DepthEstimateW copies a JPEG from unmanaged memory,
 * runs it through a new TdsDes and writes the 16-bit depth map into a caller buffer. DepthEstimate
 * reloads the embedded ONNX model into its DepthEstimator on every call, shrinks the JPEG with
 * ResizeJpeg and passes the result to EstimateDepth.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using DepthEstimationLib;

namespace QuaraLor.OneShot3D
{
    public class TdsDes
    {
        private DepthEstimator depthEstimator;

        /// <summary>
        /// Each construction adds another AssemblyResolve handler to the current AppDomain.
        /// </summary>
        public TdsDes()
        {
            // Register assembly resolver for dependencies located next to this assembly
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);

            // Initialize depth estimator
            depthEstimator = new DepthEstimator();
        }

        /// <summary>
        /// Looks for the simple assembly name plus .dll in this assembly's folder; returning null
        /// when no such file exists lets resolution fail as usual.
        /// </summary>
        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllName = new AssemblyName(args.Name).Name + ".dll";
            string dllPath = Path.Combine(folderPath, dllName);
            return File.Exists(dllPath) ? Assembly.LoadFrom(dllPath) : null;
        }

        /// <summary>
        /// With isDPRAW, each side is cut to one eighth, so 6000×4000 becomes 750×500. Otherwise
        /// the size is fixed at 750×500 for landscape and 500×750 for portrait or square input,
        /// regardless of the source aspect. The result is re-encoded as JPEG.
        /// </summary>
        private static byte[] ResizeJpeg(byte[] jpegBytes, bool isDPRAW)
        {
            using (MemoryStream ms = new MemoryStream(jpegBytes))
            using (Bitmap original = new Bitmap(ms))
            {
                int w, h;
                if (isDPRAW)
                {
                    w = (int)(original.Width / 8.0);
                    h = (int)(original.Height / 8.0);
                }
                else
                {
                    if (original.Width > original.Height)
                    {
                        w = 750;
                        h = 500;
                    }
                    else
                    {
                        w = 500;
                        h = 750;
                    }
                }

                using (Bitmap resized = new Bitmap(w, h))
                using (Graphics g = Graphics.FromImage(resized))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(original, 0, 0, w, h);

                    using (MemoryStream output = new MemoryStream())
                    {
                        resized.Save(output, ImageFormat.Jpeg);
                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// The estimator is reset and reinitialized from the embedded model on each call, so no
        /// session outlives one estimate. The returned width is that of the resized image, not of
        /// jpegImage.
        /// </summary>
        public void DepthEstimate(byte[] jpegImage, bool isDPRAW, out ushort[] depthImage, out uint depthImageWidth)
        {
            if (depthEstimator.IsInitialized)
                depthEstimator.Reset();

            // Load model from embedded resource
            Assembly asm = Assembly.GetExecutingAssembly();
            const string resName = "TdsDes.model.TdsDes.onnx";
            byte[] model;
            using (Stream s = asm.GetManifestResourceStream(resName))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                model = ms.ToArray();
            }

            // Initialize OnnxRuntime
            depthEstimator.Initialize(model, false);

            jpegImage = ResizeJpeg(jpegImage, isDPRAW);

            // Estimate depth
            depthEstimator.EstimateDepth(jpegImage, out depthImage, out depthImageWidth);
        }

        /// <summary>
        /// Returns the number of depth values written, −1 on OutOfMemoryException and 0 on any
        /// other exception. depthImage needs 2 bytes per value of the resized image, and
        /// depthImageWidth receives that image's width.
        /// </summary>
        public static int DepthEstimateW(IntPtr jpegImage, uint jpegImageSize, bool isDPRAW, IntPtr depthImage, ref uint depthImageWidth)
        {
            try
            {
                byte[] jpegImageBytes = new byte[jpegImageSize];
                Marshal.Copy(jpegImage, jpegImageBytes, 0, (int)jpegImageSize);
                TdsDes prc = new TdsDes();
                ushort[] depthImageUshorts;
                prc.DepthEstimate(jpegImageBytes, isDPRAW, out depthImageUshorts, out depthImageWidth);
                byte[] depthImageBytes = new byte[depthImageUshorts.Length * sizeof(ushort)];
                // BlockCopy copies the ushort array's raw bytes, so each value is written in the
                // machine's byte order.
                Buffer.BlockCopy(depthImageUshorts, 0, depthImageBytes, 0, depthImageBytes.Length);
                Marshal.Copy(depthImageBytes, 0, depthImage, depthImageBytes.Length);
                return depthImageUshorts.Length;
            }
            catch (OutOfMemoryException)
            {
                return -1;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
