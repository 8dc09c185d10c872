/*
 * Turns text into a QR code image and reads text back from one. GetQRCode has ZXing draw a GDI+
 * bitmap and copies it through a GDI HBITMAP into a frozen WPF BitmapSource. It frees the native
 * handle on every path. DecodeQRCode goes the other way, from a System.Drawing bitmap to the
 * decoded string.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.Windows.Compatibility;

namespace Evdevex.Helper
{
    public class QRCodeHelper
    {
        // https://stackoverflow.com/questions/4043068/shuffled-playlist-cant-delete-oldest-overflow-memory-leak
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// https://stackoverflow.com/questions/36495898/net-zxing-generating-qr-code-as-imagesource
        /// </summary>
        public static ImageSource GetQRCode(string plainText)
        {
            var writer = new BarcodeWriter();
            writer.Format = ZXing.BarcodeFormat.QR_CODE;

            // With ECI disabled, no ECI segment is written, so the payload bytes are plain UTF-8.
            var options = new QrCodeEncodingOptions()
            {
                DisableECI = true,
                CharacterSet = "UTF-8",
            };

            options.Width = 256;
            options.Height = 256;
            // A margin of 0 leaves no quiet zone, so the image is exactly 256 by 256 with modules
            // up to the edge.
            options.Margin = 0;

            writer.Options = options;


            using (Bitmap qrImage = writer.Write(plainText))
            {
                IntPtr bmpPt = IntPtr.Zero;
                try
                {

                    // GetHbitmap creates an unmanaged GDI object that the garbage collector does
                    // not free, so the finally block must release it with DeleteObject.
                    bmpPt = qrImage.GetHbitmap();
                    BitmapSource bitmapSource =
                     Imaging.CreateBitmapSourceFromHBitmap(
                            bmpPt,
                            IntPtr.Zero,
                            Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    // Freezing makes the bitmap read-only, which lets it be used from threads
                    // other than the one that made it.
                    bitmapSource.Freeze();
                    return bitmapSource;
                }
                finally
                {
                    if (bmpPt != IntPtr.Zero)
                    {
                        DeleteObject(bmpPt);
                    }
                    qrImage?.Dispose();
                }
            }
        }

        public static string DecodeQRCode(Bitmap bitmap)
        {
            var reader = new BarcodeReader();
            reader.Options.CharacterSet = "UTF-8";

            var result = reader.Decode(bitmap);
            // Decode returns null when no QR code is found, so the method returns null rather than
            // throwing.
            return result?.Text;
        }


    }
}
