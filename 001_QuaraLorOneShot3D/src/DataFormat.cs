/*
 * Holds a tensor's channel count, width and height as read from dimensions 1, 2 and 3 of a model
 * shape.
 */
namespace QuaraLor.OneShot3D
{
    public class DataFormat
    {
        private int channnel;
        private int width;
        private int height;

        public int Channnel { get => channnel; set => channnel = value; }
        public int Width { get => width; set => width = value; }
        public int Height { get => height; set => height = value; }
    }
}
