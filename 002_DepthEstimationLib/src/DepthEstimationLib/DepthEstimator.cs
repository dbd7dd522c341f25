/*
 * Runs depth estimation with ONNX Runtime on an encoded image and returns a 16-bit depth map at
 * the image's own resolution. Initialize builds an InferenceSession from model bytes and caches
 * the first input name, the first output name and the detected input layout. EstimateDepth then
 * decodes the image, prepares a float buffer through DPTImageProcessor, runs the session and
 * converts the output back. Initialize, Reset and Dispose share _initLock, EstimateDepth holds
 * _evalLock around one run, and EstimateDepth requires a prior successful Initialize.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using DepthEstimationLib;
using TensorLayout = DepthEstimationLib.DPTImageProcessor.TensorLayout;

namespace DepthEstimationLib
{
    public sealed class DepthEstimator : IDisposable
    {
        // ------------------------------------------------------------
        // Target model input size
        // - The input image is scaled near this size and rounded to a multiple of 32.
        // ------------------------------------------------------------
        private const int DptH = 384;
        private const int DptW = 384;

        /// <summary>
        /// Raised synchronously on the calling thread, including while _initLock or _evalLock is
        /// held.
        /// </summary>
        public event EventHandler<string>? StatusUpdated;

        // ------------------------------------------------------------
        // Public status
        // ------------------------------------------------------------
        public bool IsUsingGpu { get; private set; }
        // Minimal state flag used to avoid ToString()-based session checks (Framework 4.8-friendly)
        public bool IsInitialized => _session != null;

        // ------------------------------------------------------------
        // Model I/O information
        // ------------------------------------------------------------
        private TensorLayout _inputLayout;

        /// <summary>
        /// Null until Initialize succeeds, and null again after Reset or Dispose; IsInitialized
        /// reads this field.
        /// </summary>
        private InferenceSession? _session;
        private string? _inputName;
        private string? _outputName;
        private bool _disposed;

        // ------------------------------------------------------------
        // Locks
        // _initLock : Protects Initialize/Reset/Dispose session lifetime.
        // _evalLock : Prevents concurrent Run() usage on the same session.
        // ------------------------------------------------------------
        private readonly object _initLock = new object();
        private readonly object _evalLock = new object();

        /// <summary>
        /// Replaces any existing session with one built from the in-memory model. Passing true
        /// throws before anything changes, and an empty array throws ArgumentException. The
        /// session, names, GPU flag and layout are all set under _initLock, so Reset and Dispose
        /// cannot run in between.
        /// </summary>
        public void Initialize(byte[] model, bool isUsingGpu)
        {
            if (isUsingGpu)
            {
                throw new NotImplementedException("GPU inference is not supported in this version.");
            }

            if (model.Length == 0) throw new ArgumentException("modelPath is null or empty.");
            ThrowIfDisposed();

            lock (_initLock)
            {
                // Create session options and select Execution Provider.
                // - GPU: DirectML
                // - CPU: Default CPU provider
                DisposeSessionUnsafe();
                var opt = new SessionOptions();
                if (isUsingGpu)
                {
                    opt.AppendExecutionProvider_DML(0); // DirectML (GPU)
                    Raise("AppendExecutionProvider_DML (GPU).");
                }
                else
                {
                    // CPU is the default.
                    Raise("CPU execution.");
                }

                // Load the ONNX model
                _session = MeasureExecutionTime("Loading model", () => new InferenceSession(model, opt));

                // Only the first declared input and output names are kept; EstimateDepth feeds and
                // reads by these names.
                _inputName = _session.InputMetadata.Keys.First();
                _outputName = _session.OutputMetadata.Keys.First();

                IsUsingGpu = isUsingGpu;
                // Detect input layout (NHWC or NCHW)
                _inputLayout = DetectInputLayout(_session, _inputName);
                Raise($"Model input layout={_inputLayout}");

                Raise("Initialize completed OnnxRuntime.");
            }
        }

        // Resets the session (reloads the model when Initialize is called next)
        public void Reset()
        {
            ThrowIfDisposed();

            lock (_initLock)
            {
                DisposeSessionUnsafe();
                _inputName = null;
                _outputName = null;
                IsUsingGpu = false;
            }

            Raise("Reset completed.");
        }

        /// <summary>
        /// Decodes inputImage with System.Drawing, runs the model and returns depth as a row-major
        /// array of inputW·inputH ushorts. Only the width is returned, so callers derive the height
        /// as outputImage.Length / width; concurrent calls are serialized by _evalLock.
        /// </summary>
        public void EstimateDepth(byte[] inputImage,out ushort[] outputImage, out uint outputImageWidth)
        {
            ThrowIfDisposed();
            if (!IsInitialized)
            {
                throw new InvalidOperationException("ORT session is not initialized. Call Initialize().");
            }

            lock (_evalLock)
            {
                // Preprocess
                Raise("Loading input image.");
                using (var input = new MemoryStream(inputImage))
                using (var bmp = new System.Drawing.Bitmap(input))
                {
                    int inputH = bmp.Height;
                    int inputW = bmp.Width;
                    int H = DptH, W = DptW;
                    float[] resizedData;

                    // Step 1: read pixels [0,1] as RGB (H,W,3).
                    var rawBuf = new float[inputH * inputW * 3];
                    // rawBuf holds three floats per source pixel in interleaved R,G,B order, as
                    // ToHWC_F32_0to1_From32bpp writes them.
                    DPTImageProcessor.ToHWC_F32_0to1_From32bpp(bmp, rawBuf);

                    // Step 2: minimal scale + multiple of 32 (per model input requirement).
                    Raise("Resizing input image.");
                    (resizedData, W, H) = DPTImageProcessor.ResizeMinimalToMultiple(rawBuf, inputW, inputH,
						DptW, DptH, multiple: 32);

                    // Step 3: normalization with mean 0.5 and std 0.5 per channel.
                    float[] mean = new float[] { 0.5f, 0.5f, 0.5f };
                    float[] std = new float[] { 0.5f, 0.5f, 0.5f };

                    Raise("Normalizing input image.");
                    // Mean and std of 0.5 map each channel from [0,1] to [−1,1].
                    DPTImageProcessor.NormalizeInPlace(resizedData, _inputLayout, mean, std, H, W);

                    // Step 4: wrap as Onnx tensor views (zero-copy)
                    DenseTensor<float> input4d;
                    if (_inputLayout == TensorLayout.NCHW)
                    {
                        input4d = new DenseTensor<float>(
                            memory: resizedData, dimensions: new[] { 1, 3, H, W });
                    }
                    else // NHWC
                    {
                        input4d = new DenseTensor<float>(
                            memory: resizedData, dimensions: new[] { 1, H, W, 3 });
                    }

                    var inputs = new List<NamedOnnxValue>
					{
						NamedOnnxValue.CreateFromTensor(_inputName, input4d)
					};

                    // Execute inference
                    Raise("Estimate depth.");
                    // The using declaration disposes the native outputs when this block ends,
                    // after ExtractDepthHW_F32 has copied the depth into a managed array.
                    using var result = MeasureExecutionTime("Depth estimation", () => _session.Run(inputs));

                    // Retrieve the output tensor matching _outputName
                    var outVal =
                        result.First(v => v.Name == _outputName) ??
                        result.First();

                    // TryAsTensor returns null instead of throwing when the output is not a float
                    // DenseTensor.
                    var outTensor = TryAsTensor<float>(outVal);
                    if (outTensor is null)
                        throw new InvalidOperationException("Unsupported output tensor element type (expect float).");

                    // Extract [H,W] depth values
                    var dims = outTensor.Dimensions.ToArray();
                    DPTImageProcessor.ExtractDepthHW_F32(outTensor.Buffer.Span, dims, out float[] outHWTemp, out int depthH, out int depthW);

                    // Bring depth back to their original resolution (bicubic / AlignCorners=False)
                    Raise("Resizing output image.");
                    // Resampling from the model's output size back to inputW×inputH makes the
                    // depth map line up pixel for pixel with the decoded image.
                    var outHW = DPTImageProcessor.BicubicResize_F32_AlignCornersFalse_HalfPixel(
						outHWTemp, srcW: depthW, srcH: depthH, dstW: inputW, dstH: inputH);

                    // Min-max normalization → ushort (0–65535)
                    Raise("Normalizing output image.");
                    outputImage = DPTImageProcessor.MinMaxNormalizeToU16(outHW);
                    outputImageWidth = (uint)inputW;
                }
            }
        }

        // ------------------------------------------------------------
        // GPU availability check (NVIDIA GPU detection)
        // ------------------------------------------------------------
        public static bool CanUseGPU()
        {
            // Queries WMI for video controllers and returns true when any name contains NVIDIA or
            // any PNP device ID contains VEN_10DE, both compared in upper case. Any exception,
            // such as WMI being unavailable, makes it return false.
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher("select * from Win32_VideoController"))
                {
                    foreach (var o in s.Get().Cast<System.Management.ManagementObject>())
                    {
                        var nameObj = o["Name"];
                        var pnpObj = o["PNPDeviceID"];
                        string name = (nameObj != null) ? nameObj.ToString() : "";
                        string pnp = (pnpObj != null) ? pnpObj.ToString() : "";
                        if (name.ToUpper().Contains("NVIDIA") || pnp.ToUpper().Contains("VEN_10DE")) return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// The flag is checked again inside _initLock, so two concurrent calls dispose the session
        /// only once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            lock (_initLock)
            {
                if (_disposed) return;
                DisposeSessionUnsafe();
                _disposed = true;
            }
        }

        // ============================================================
        // Helper methods
        // ============================================================
        private void DisposeSessionUnsafe()
        {
            // Every caller already holds _initLock; this helper takes no lock of its own.
            _session?.Dispose();
            _session = null;
        }

        private static TensorLayout DetectInputLayout(InferenceSession session, string inputName)
        {
            // Determine the layout from the input dimensions on a best effort basis.
            // Rule of thumb :
            //  - N=4 and dims[1]==3 → NCHW
            //  - N = 4 and dims [3] == 3 → NHWC
            //  - N = 3 takes the same determination by shifting the channel position
    
            var dims = session.InputMetadata[inputName]?.Dimensions?.ToArray() ?? Array.Empty<int>();
            var layout = TensorLayout.NHWC; // 既定はNHWC（エクスポート規約）
            // Only an exact 3 in a channel position changes the result; any other value keeps the
            // NHWC default.
            if (dims.Length == 4)
            {
                if (dims[1] == 3) layout = TensorLayout.NCHW;
                else if (dims[3] == 3) layout = TensorLayout.NHWC;
            }
            else if (dims.Length == 3)
            {
                if (dims[0] == 3) layout = TensorLayout.NCHW;
                else if (dims[2] == 3) layout = TensorLayout.NHWC;
            }
            return layout;
        }

        /// <summary>
        /// The End message with elapsed time is raised from finally, so it also appears when the
        /// call throws.
        /// </summary>
        private T MeasureExecutionTime<T>(string label, Func<T> action)
        {
            Raise(label + " Start.");
            var sw = Stopwatch.StartNew();
            try { return action(); }
            finally { sw.Stop(); Raise($"{label} End. Time : {sw.Elapsed:hh\\:mm\\:ss\\.fff}"); }
        }

        /// <summary>
        /// Returns null both when the value is not a tensor of T and when it is one but not a
        /// DenseTensor, so the caller can throw its own error.
        /// </summary>
        private static DenseTensor<T> TryAsTensor<T>(DisposableNamedOnnxValue v)
            where T : struct
        {
            try { return v.AsTensor<T>() as DenseTensor<T>; }
            catch { return null; }
        }

        /// <summary>
        /// Each message is prefixed with the library name, and nothing is raised after Dispose.
        /// </summary>
        private void Raise(string msg) { if (!_disposed) StatusUpdated?.Invoke(this, "DepthEstimationLib: " + msg); }
        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(DepthEstimator));
        }
    }
}
