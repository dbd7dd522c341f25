/*
 * Carries the per-channel normalization values and the execution provider choice used for ONNX
 * inference. The constructor sets defaults, and Load can then replace them from an XML document
 * embedded in the assembly. Load deserializes a separate instance with XmlSerializer and copies
 * its three values onto this one, so callers construct first and call Load afterwards.
 */
using System.IO;
using System.Xml.Serialization;
using System.Reflection;

namespace QuaraLor.OneShot3D
{
    public enum ExecutionProviders
    {
        CPU,
        DirectX
    }

    public class OnnxInferenceParameter
    {
        ExecutionProviders executionProviders;
        public ExecutionProviders ExecutionProviders { get { return executionProviders; } set { executionProviders = value; } }

        float[] std;
        public float[] Std { get { return std; } set { std = value; } }

        float[] mean;
        public float[] Mean { get { return mean; } set { mean = value; } }

        public OnnxInferenceParameter()
        {
            // The values are in R, G, B order because SetInputImageData indexes them by plane 0 to
            // 2, so each array needs at least three entries.
            std = new float[] { 0.229f, 0.224f, 0.225f };
            mean = new float[] { 0.485f, 0.456f, 0.406f };
            executionProviders = ExecutionProviders.CPU;
        }

        public void Load()
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(OnnxInferenceParameter));
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = "TdsBackgroundRemover.model.TdsBackgroundRemover.xml";
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                OnnxInferenceParameter parameter = (OnnxInferenceParameter)xmlSerializer.Deserialize(stream);
                // Arrays are taken by reference from the deserialized instance rather than copied
                // element by element.
                this.executionProviders = parameter.ExecutionProviders;
                this.std = parameter.Std;
                this.mean = parameter.Mean;
            }
        }
    }
}
