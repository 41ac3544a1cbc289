// Stand-in for the OpenCvSharp4.WpfExtensions package, which is not served here. It holds only
// the conversion that DisplayFrame calls.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    public static class BitmapSourceConverter
    {
        /// <summary>
        /// Copies an 8-bit single-channel Mat into a Gray8 bitmap of the same size.
        /// </summary>
        public static BitmapSource ToBitmapSource(this Mat src)
        {
            var stride = (int)src.Step();
            return BitmapSource.Create(src.Width, src.Height, 96, 96, PixelFormats.Gray8, null,
                src.Data, stride * src.Height, stride);
        }
    }
}
