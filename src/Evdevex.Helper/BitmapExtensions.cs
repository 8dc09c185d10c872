using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Evdevex.Helper
{
    /// <summary>
    /// 缩略图、界面区域截图与保存
    /// </summary>
    public static class BitmapExtensions
    {
        /// <summary>
        /// 按最大宽高生成冻结的缩略图；失败返回 null
        /// </summary>
        public static ImageSource ToThumbnail(this string imagePath, int maxW, int maxH)
        {
            try
            {
                BitmapFrame frame;
                using (var stream = File.OpenRead(imagePath))
                {
                    frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
                var scale = Math.Min(1, Math.Min((double)maxW / frame.PixelWidth, (double)maxH / frame.PixelHeight));
                var thumbnail = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                thumbnail.Freeze();
                return thumbnail;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 截取界面元素的一块区域（含批注）；区域为空返回 null
        /// </summary>
        public static BitmapSource GetDrawingImage(this FrameworkElement element, Rect rect)
        {
            rect.Intersect(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            if (rect.IsEmpty || rect.Width < 1 || rect.Height < 1)
            {
                return null;
            }
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawRectangle(new VisualBrush(element) { Viewbox = rect, ViewboxUnits = BrushMappingMode.Absolute }, null, new Rect(rect.Size));
            }
            var bitmap = new RenderTargetBitmap((int)rect.Width, (int)rect.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// 保存为 PNG；路径为空时存到临时目录。返回文件路径
        /// </summary>
        public static string Save(this BitmapSource image, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetTempPath(), "EvdevexBooth", Guid.NewGuid().ToString("N") + ".png");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
            return path;
        }
    }
}
