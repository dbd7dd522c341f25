/*
 * Runs the embedded model on an encoded image and returns its single-channel output as three byte
 * planes at a reduced size. The constructor hooks assembly resolution before creating the
 * OnnxModelProcessor, so failed dependency loads are retried from this assembly's folder.
 * BackgroundRemove resizes the image to the model input, runs inference, then scales the float
 * output to a size derived from the original dimensions. BackgroundRemoveW is a pointer-based
 * entry point that builds a new remover per call and copies the result into caller memory. It
 * returns the byte count, -1 on OutOfMemoryException, or 0 on any other exception.
 */
using System;
using System.Runtime.InteropServices;
using static QuaraLor.OneShot3D.OnnxUtility;
using System.IO;
using System.Reflection;

namespace QuaraLor.OneShot3D
{
    public class TdsBackgroundRemover
    {
        OnnxModelProcessor processor;

        public TdsBackgroundRemover()
        {
            // Each construction adds another handler to the current AppDomain.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
            processor = new OnnxModelProcessor();
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            string folderPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string assemblyName = new AssemblyName(args.Name).Name + ".dll";
            string assemblyFullPath = Path.Combine(folderPath, assemblyName);

            if (System.IO.File.Exists(assemblyFullPath))
            {
                return Assembly.LoadFrom(assemblyFullPath);
            }
            // Returning null lets the runtime report the original load failure.
            return null;
        }

        public void BackgroundRemove(byte[] jpegImage, out byte[] removedImage, out uint removedImageWidth)
        {
            removedImage = new byte[0];
            GetImageSize(jpegImage, out int jpegWidth, out int jpegHeight);
            byte[] resizedImage = ResizeImageFileStreamToBytes(jpegImage, processor.Input.Width, processor.Input.Height);
            processor.SetInputImageData(resizedImage);
            processor.RunInference();
            float[] inferenceOutput = processor.GetInferenceResult();
            int maxSize = Math.Max(jpegWidth, jpegHeight);
            int resizedWidth = jpegWidth;
            int resizedHeight = jpegHeight;
            int downScaleRatio = 2;
            // Finds the smallest divisor of 2 or more that brings the longer side below 1000, then
            // divides by one less. Example: 3000 by 2000 stops at 4, giving 1000 by 667; 800
            // pixels stops at 2, so the size is kept.
            for (; ; ++downScaleRatio)
            {
                if (Math.Ceiling((double)maxSize / downScaleRatio) < 1000)
                {
                    resizedWidth = (int)(Math.Ceiling(jpegWidth / (double)(downScaleRatio - 1)));
                    resizedHeight = (int)(Math.Ceiling(jpegHeight / (double)(downScaleRatio - 1)));
                    break;
                }
            }
            removedImage = ResizeFloatsToPlanes(inferenceOutput, processor.Input.Width, processor.Input.Height, resizedWidth, resizedHeight);
            // Only the width is returned, so the caller derives the height from the byte count
            // divided by 3 and the width.
            removedImageWidth = (uint)resizedWidth;
        }

        public static int BackgroundRemoveW(IntPtr jpegImage, uint jpegImageSize, IntPtr removedImage, ref uint removedImageWidth)
        {
            try
            {
                byte[] jpegImageData = new byte[jpegImageSize];
                Marshal.Copy(jpegImage, jpegImageData, 0, (int)jpegImageSize);

                TdsBackgroundRemover tdsProcessor = new TdsBackgroundRemover();
                byte[] resizedImage;
                tdsProcessor.BackgroundRemove(jpegImageData, out resizedImage, out removedImageWidth);

                // The caller must supply at least resizedImage.Length bytes at removedImage.
                Marshal.Copy(resizedImage, 0, removedImage, resizedImage.Length);
                return resizedImage.Length;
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
