using System.Drawing;
using System.Drawing.Imaging;

namespace ImageProcessing
{
    /// <summary>
    /// For the smallest operations with pixels, you can use a special structure, that memorizes three bytes representing
    /// RGB, when trying to memorize the individual components from Color incurs unnecessary conversions
    /// </summary>
    public struct Pixel
    {
        /// <summary>
        /// Fields run blue, green, red to match the byte order of 24-bit bitmap pixels.
        /// </summary>
        public byte Blue;
        public byte Green;
        public byte Red;
    }
}
