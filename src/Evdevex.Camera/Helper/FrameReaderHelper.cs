/*
 * Receives camera frames from a MediaFrameReader, converts each frame to premultiplied BGRA8 and
 * copies its pixels into a WriteableBitmap shown by a WPF Image on the UI thread. FrameSource must
 * be assigned before frames arrive, because the handler dereferences it. The bitmap is reused from
 * frame to frame and is replaced only when the frame size changes.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Graphics.Imaging;
using Windows.Media.Capture.Frames;

namespace Evdevex.Camera.Helper
{
    public class FrameReaderHelper
    {
        private WriteableBitmap? _previewBitmap;

        public System.Windows.Controls.Image? FrameSource { get; set; }

        public async void FrameReader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
        {
            using MediaFrameReference? frameRef = sender.TryAcquireLatestFrame();
            // Returns without doing anything when the reader has no frame to hand over.
            if (frameRef == null) return;

            SoftwareBitmap? bitmap = frameRef.VideoMediaFrame?.SoftwareBitmap;
            // Frames that carry no video SoftwareBitmap are skipped.
            if (bitmap == null) return;

            // Convert to Bgra8, Premultiplied, to be compatible with WPF
            if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8 || bitmap.BitmapAlphaMode != BitmapAlphaMode.Premultiplied)
            {
                bitmap = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            }

            // All WPF updates must be done on the UI dispatcher
            await FrameSource!.Dispatcher.InvokeAsync(() =>
            {
                // Recreate bitmap if needed
                if (_previewBitmap == null ||
                    _previewBitmap.PixelWidth != bitmap.PixelWidth ||
                    _previewBitmap.PixelHeight != bitmap.PixelHeight)
                {
                    // At 96 DPI, one pixel maps to one device-independent unit. Bgra32 has the
                    // same byte layout as the converted Bgra8 frame.
                    _previewBitmap = new WriteableBitmap(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
                    // The Image is rebound only when a new bitmap is created. Otherwise the
                    // existing bitmap is updated in place.
                    FrameSource.Source = _previewBitmap;
                }
                // Copy pixels
                WriteableBitmap bmp = _previewBitmap!;
                var rect = new System.Windows.Int32Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight);
                int stride = bmp.BackBufferStride;
                // The buffer is sized from the WPF back-buffer stride. For example, a 640x480
                // frame with a stride of 2560 needs 1,228,800 bytes.
                byte[] pixels = new byte[bmp.PixelHeight * stride];
                bitmap.CopyToBuffer(pixels.AsBuffer());
                bmp.WritePixels(rect, pixels, stride, 0);
            }, DispatcherPriority.Render);
            // The bitmap is disposed only after the awaited dispatcher call finishes, because the
            // copy inside it still reads from this bitmap.
            bitmap.Dispose();
        }
    }
}
