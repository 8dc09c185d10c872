// Stand-in for the package OpenCvSharp4.WpfExtensions, which is not served here: pixel copies between
// OpenCvSharp's Mat (8-bit, 1, 3 or 4 channels) and WPF bitmaps, with only the members the program calls.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    /// <summary>
    /// Maps 1, 3 and 4 channels to Gray8, Bgr24 and Bgra32, copies rows at the Mat's step at 96
    /// dpi, and throws ArgumentException on other depths, channel counts or a mismatched target.
    /// </summary>
    public static class BitmapSourceConverter
    {
        public static BitmapSource ToBitmapSource(Mat src)
        {
            return BitmapSource.Create(src.Width, src.Height, 96, 96, WriteableBitmapConverter.GetPixelFormat(src), null,
                src.Data, (int)src.Step() * src.Height, (int)src.Step());
        }
    }

    public static class WriteableBitmapConverter
    {
        public static void ToWriteableBitmap(Mat src, WriteableBitmap dst)
        {
            if (src.Width != dst.PixelWidth || src.Height != dst.PixelHeight || GetPixelFormat(src) != dst.Format)
            {
                throw new ArgumentException("The Mat and the WriteableBitmap differ in size or pixel format.");
            }
            dst.WritePixels(new Int32Rect(0, 0, src.Width, src.Height), src.Data, (int)src.Step() * src.Height, (int)src.Step());
        }

        internal static PixelFormat GetPixelFormat(Mat src)
        {
            if (src.Depth() != MatType.CV_8U)
            {
                throw new ArgumentException("Only 8-bit Mats are supported.");
            }
            return src.Channels() switch
            {
                1 => PixelFormats.Gray8,
                3 => PixelFormats.Bgr24,
                4 => PixelFormats.Bgra32,
                _ => throw new ArgumentException("Only 1, 3 or 4 channels are supported.")
            };
        }
    }
}
