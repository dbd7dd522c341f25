/*
 * Wraps an ONNX Runtime session built from a model embedded in the assembly. It also turns an
 * interleaved byte image into a normalized planar float tensor for that session. The constructor
 * loads the parameters, creates the session on the chosen provider and records the input shape in
 * Input. Callers then call SetInputImageData, RunInference and GetInferenceResult in that order.
 * The inputData and outputData fields carry state between those calls, and RunInference also fills
 * Output from the output metadata.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace QuaraLor.OneShot3D
{
    public class OnnxModelProcessor
    {
        InferenceSession session;

        DataFormat input;
        public DataFormat Input { get { return input; } set { input = value; } }
        DataFormat output;
        public DataFormat Output { get { return output; } set { output = value; } }
        float[] inputData;
        float[] outputData;

        OnnxInferenceParameter inferenceParameter = new OnnxInferenceParameter();

        public OnnxModelProcessor()
        {
            inferenceParameter.Load();
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = "TdsBackgroundRemover.model.TdsBackgroundRemover.onnx";
            byte[] byteArray;
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                using (var memoryStream = new MemoryStream())
                {
                    // The whole model is buffered into a byte array because the session is built
                    // from bytes, not from a file path.
                    stream.CopyTo(memoryStream);
                    byteArray = memoryStream.ToArray();
                }
            }
            using SessionOptions sessionOptions = new SessionOptions();
            // The CPU choice appends the CPU provider with arena allocation on; any other value
            // uses DirectML on device 0.
            if (inferenceParameter.ExecutionProviders == ExecutionProviders.CPU)
            {
                sessionOptions.AppendExecutionProvider_CPU(1);
                session = new InferenceSession(byteArray, sessionOptions);
            }
            else
            {
                sessionOptions.AppendExecutionProvider_DML(0);
                session = new InferenceSession(byteArray, sessionOptions);
            }
            GetInputFormat();
        }

        ~OnnxModelProcessor()
        {
        }

        public void GetInputFormat()
        {
            // Only the first input is examined: index 1 becomes Channnel, index 2 Width and index
            // 3 Height.
            int[] inputDims = this.session.InputMetadata.First().Value.Dimensions;
            this.Input = new DataFormat();
            this.Input.Channnel = inputDims[1];
            this.Input.Width = inputDims[2];
            this.Input.Height = inputDims[3];
        }

        public void GetOutputFormat()
        {
            int[] outputDims = this.session.OutputMetadata.First().Value.Dimensions;
            this.Output = new DataFormat();
            this.Output.Channnel = outputDims[1];
            this.Output.Width = outputDims[2];
            this.Output.Height = outputDims[3];
        }

        public void SetInputImageData(byte[] imageData)
        {
            // Allocates one float per source byte, so a 3-byte-per-pixel image of Input.Width by
            // Input.Height pixels fills exactly three planes.
            inputData = new float[imageData.Length];
            int imageLength = Input.Width * Input.Height;
            for (int rgb = 0; rgb < 3; ++rgb)
            {
                for (int i = 0; i < imageLength; ++i)
                {
                    // Reads byte 2 minus rgb of each pixel, so stored B, G, R bytes land in the R,
                    // G, B planes. Example: bytes (0, 128, 255) give the R plane (1.0 - 0.485) /
                    // 0.229 ≈ 2.249.
                    inputData[i + rgb * imageLength] = ((imageData[(2 - rgb) + i * Input.Channnel] / 255.0f) - inferenceParameter.Mean[rgb]) / inferenceParameter.Std[rgb];
                }
            }
        }

        public void RunInference()
        {
            // The tensor takes the model's declared input dimensions, so inputData must hold
            // exactly their product.
            Tensor<float> input = new DenseTensor<float>(inputData, this.session.InputMetadata.First().Value.Dimensions);
            List<NamedOnnxValue> container = new List<NamedOnnxValue>();
            container.Add(NamedOnnxValue.CreateFromTensor<float>("image", input));
            using var results = this.session.Run(container);
            // Only the first output is kept, flattened to a float array.
            outputData = results.First().AsEnumerable<float>().ToArray();
            GetOutputFormat();
        }

        public float[] GetInferenceResult()
        {
            return outputData;
        }
    }
}
