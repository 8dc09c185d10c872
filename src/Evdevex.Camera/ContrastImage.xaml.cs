/*
 * Shows a photo with an ink layer on top and keeps the ink strokes lined up with the image as it
 * is zoomed, rotated, panned or resized. Setting Photo resets every transform, loads the image
 * file and restores its saved strokes, rescaled to the current canvas size. Each later stroke edit
 * writes the strokes and the canvas size back to the Photo and records the time. After a second
 * with no edits, a thumbnail is rebuilt. Every transform method applies the same change to the
 * strokes, and mouseIndex stops older pan loops when a new press starts.
 */
using Evdevex.Camera.Models;
using Evdevex.Controls;
using Evdevex.Helper;
using OpenCvSharp.WpfExtensions;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static Evdevex.Camera.ContrastImage;

namespace Evdevex.Camera
{
    /// <summary>
    /// ContrastImage.xaml 的交互逻辑
    /// </summary>
    public partial class ContrastImage : UserControl
    {
        /// <summary>
        /// Default is red; the callback copies each new value into the ink canvas's default drawing
        /// attributes.
        /// </summary>
        public static readonly DependencyProperty InkColorProperty = DependencyProperty.Register("InkColor", typeof(Color), typeof(ContrastImage), new PropertyMetadata(Colors.Red, OnInkColorChange));
        public Color InkColor { get => (Color)GetValue(InkColorProperty); set => SetValue(InkColorProperty, value); }
        private static void OnInkColorChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ContrastImage con && e.NewValue is Color toValue)
                con.ink.DefaultDrawingAttributes.Color = toValue;
        }

        /// <summary>
        /// Default is 5, and the same value is used for both the width and the height of the pen
        /// tip.
        /// </summary>
        public static readonly DependencyProperty InkSizeProperty = DependencyProperty.Register("InkSize", typeof(double), typeof(ContrastImage), new PropertyMetadata((double)5, OnInkSizeChange));
        public double InkSize { get => (double)GetValue(InkSizeProperty); set => SetValue(InkSizeProperty, value); }
        private static void OnInkSizeChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ContrastImage con && e.NewValue is double toValue)
            {
                con.ink.DefaultDrawingAttributes.Width = toValue;
                con.ink.DefaultDrawingAttributes.Height = toValue;
            }
        }

        public static readonly DependencyProperty PhotoProperty = DependencyProperty.Register("Photo", typeof(Photo), typeof(ContrastImage), new PropertyMetadata(null, OnPhotoChange));
        public Photo Photo { get => (Photo)GetValue(PhotoProperty); set => SetValue(PhotoProperty, value); }
        /// <summary>
        /// isStrokeValid is cleared first because Photo already holds the new value here. Without
        /// it, the Clear below would raise StrokesChanged and overwrite the new photo's saved
        /// strokes with an empty set.
        /// </summary>
        private static void OnPhotoChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ContrastImage con) return;
            con.isStrokeValid = false;
            con.Contrast.Source = null;
            con.ink.Strokes.Clear();
            con.Scale.ScaleX = 1;
            con.Scale.ScaleY = 1;
            con.Rotate.Angle = 0;
            con.Translate.X = 0;
            con.Translate.Y = 0;
            // When the new value is null, the control is left blank with identity transforms.
            if (e.NewValue is Photo picture)
            {
                // If the path is missing or the file does not exist, no image is shown, but the
                // saved strokes are still restored.
                if (!string.IsNullOrEmpty(picture.Path) && File.Exists(picture.Path))
                {
                    BitmapImage bitmapImage = new BitmapImage(new Uri(picture.Path));
                    con.Contrast.Source = bitmapImage;
                }
                con.InitStrokes();
            }
            con.isStrokeValid = true;
        }

        /// <summary>
        /// While this is false, Strokes_StrokesChanged writes nothing back to the Photo.
        /// </summary>
        private bool isStrokeValid = true;
        /// <summary>
        /// This is the time of the last stroke edit, which UpdateThumLater polls to detect a second
        /// of inactivity.
        /// </summary>
        private DateTime lastChange = DateTime.MinValue;
        public ContrastImage()
        {
            InitializeComponent();
            SizeChanged += ContrastImage_SizeChanged;
            // In the constructor Photo is still null, so this call only attaches the
            // StrokesChanged handler.
            InitStrokes();
            Loaded += ContrastImage_Loaded;
            // Removing the handler before adding it keeps a control that is loaded again after
            // Unloaded from subscribing twice.
            Loaded += (s, e) => { Helper.CaptureHelper.UpdatePhotoThum -= UpdateThum; Helper.CaptureHelper.UpdatePhotoThum += UpdateThum; };
            Unloaded += (s, e) => Helper.CaptureHelper.UpdatePhotoThum -= UpdateThum;
        }
        private void ContrastImage_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= ContrastImage_Loaded;
        }
        public ElecCanvas GetElecCanvas() { return ink; }
        /// <summary>
        /// Saved strokes were recorded on a canvas of size Photo.InkSize, so they are scaled to the
        /// current canvas. For example, strokes saved at 800x600 and shown at 400x300 give w = h =
        /// 2, so they are scaled by 0.5. Cloning keeps later edits from altering Photo.Stroke
        /// directly.
        /// </summary>
        private void InitStrokes()
        {
            if (Photo == null) return;
            if (Photo.Stroke is StrokeCollection strokes)
            {
                ink.Strokes = strokes.Clone();
                double w = Photo.InkSize.Width / ink.ActualWidth;
                double h = Photo.InkSize.Height / ink.ActualHeight;
                var matrix = Matrix.Identity;
                matrix.Scale(1 / w, 1 / h);
                ink.Strokes.Transform(matrix, true);
            }
            // Assigning ink.Strokes replaces the collection, so the handler must be attached to
            // the new instance. Removing it first avoids a duplicate when the collection did not
            // change.
            ink.Strokes.StrokesChanged -= Strokes_StrokesChanged;
            ink.Strokes.StrokesChanged += Strokes_StrokesChanged;
        }

        /// <summary>
        /// The canvas size is stored with every stroke change so that InitStrokes can later rescale
        /// the strokes to whatever size the canvas has then.
        /// </summary>
        private void Strokes_StrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
        {
            if (Photo == null || !isStrokeValid) return;
            Photo.Stroke = ink.Strokes.Clone();
            Photo.InkSize = new System.Windows.Size(ink.ActualWidth, ink.ActualHeight);
            lastChange = DateTime.Now;
            UpdateThumLater();
        }

        private void ContrastImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Clipping to the control's bounds keeps a zoomed or panned image and its ink from
            // drawing outside the control.
            Clip = new RectangleGeometry(new Rect(e.NewSize));
        }
    }

    public partial class ContrastImage
    {
        #region 对图像的缩放，旋转，平移
        /// <summary>
        /// True when more than one manipulator is active; it also makes the mouse and touch pan
        /// loops exit.
        /// </summary>
        private bool isManipulation;
        /// <summary>
        /// Throttle flag: while it is set, further pinch deltas are dropped.
        /// </summary>
        private bool isManipulating;
        private void CameraPanel_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            if (ink.InkMode != ElecInkMode.None)
                return;
            isManipulation = e.Manipulators.Count() > 1;
        }
        /// <summary>
        /// Pinch zoom applies only with more than one manipulator and no ink mode. The strokes are
        /// scaled by the same ratio about the image centre. For example, ScaleX 1 with a delta of
        /// 1.1 gives 1.1, a ratio of 1.1. A delta that would take either axis below 0.3 is ignored
        /// as a whole.
        /// </summary>
        private async void CameraPanel_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (ink.InkMode != ElecInkMode.None || isManipulating)
                return;
            e.Handled = true;
            isManipulation = e.Manipulators.Count() > 1;
            if (isManipulation)
            {
                double scaleX = Scale.ScaleX * e.DeltaManipulation.Scale.X;
                double scaleY = Scale.ScaleY * e.DeltaManipulation.Scale.Y;
                if (scaleX < 0.3 || scaleY < 0.3) return;
                isManipulating = true;
                double scaleDeltaX = scaleX / Scale.ScaleX;
                double scaleDeltaY = scaleY / Scale.ScaleY;
                //设置缩放倍数
                Scale.ScaleX = scaleX;
                Scale.ScaleY = scaleY;
                //获得图像的中心点
                Point center = Contrast.TranslatePoint(new Point(Contrast.ActualWidth / 2, Contrast.ActualHeight / 2), ink);
                Matrix matrix = new Matrix();
                matrix.ScaleAt(scaleDeltaX, scaleDeltaY, center.X, center.Y);
                ink.Strokes.Transform(matrix, true);
                // Deltas arriving during this 50 ms pause are discarded because isManipulating is
                // still true.
                await Task.Delay(50);
                isManipulating = false;
            }
        }
        /// <summary>
        /// Sequence number: each new press increments it, so any older pan loop sees a mismatch and
        /// exits.
        /// </summary>
        private int mouseIndex = 0;
        /// <summary>
        /// A zero angle resets the rotation to 0; any other value is added to it. The finally block
        /// rotates the strokes by the actual change, so a reset also turns them back. For example,
        /// from 30, RotatePhoto(0) rotates the strokes by -30 about the centre.
        /// </summary>
        public void RotatePhoto(double angle)
        {
            double original = Rotate.Angle;
            //获得图像的中心点
            Point center = Contrast.TranslatePoint(new Point(Contrast.ActualWidth / 2, Contrast.ActualHeight / 2), ink);
            try
            {
                if (angle == 0)
                {
                    Rotate.Angle = 0;
                    return;
                }
                Rotate.Angle += angle;
            }
            finally
            {
                if (original != Rotate.Angle)
                {
                    Matrix matrix = new Matrix();
                    matrix.RotateAt(Rotate.Angle - original, center.X, center.Y);
                    ink.Strokes.Transform(matrix, true);
                }
            }
        }
        /// <summary>
        /// A zero step resets the scale to 1; any other step is added, with a floor of 0.3. For
        /// example, ScaleX 0.4 with a step of -0.2 is clamped to 0.3, so the strokes scale by
        /// 0.3/0.4 = 0.75.
        /// </summary>
        public void ScalePhoto(double scale)
        {
            double originalX = Scale.ScaleX;
            double originalY = Scale.ScaleY;
            //获得图像的中心点
            Point center = Contrast.TranslatePoint(new Point(Contrast.ActualWidth / 2, Contrast.ActualHeight / 2), ink);
            try
            {
                if (scale == 0)
                {
                    Scale.ScaleX = 1;
                    Scale.ScaleY = 1;
                    return;
                }
                double newScale = Scale.ScaleX + scale;
                Scale.ScaleX = newScale < 0.3 ? 0.3 : newScale;
                newScale = Scale.ScaleY + scale;
                Scale.ScaleY = newScale < 0.3 ? 0.3 : newScale;
            }
            finally
            {
                if (originalX != Scale.ScaleX || originalY != Scale.ScaleY)
                {
                    Matrix matrix = new Matrix();
                    matrix.ScaleAt(Scale.ScaleX / originalX, Scale.ScaleY / originalY, center.X, center.Y);
                    ink.Strokes.Transform(matrix, true);
                }
            }
        }
        public Point GetScalePhoto()
        {
            return new Point(Scale.ScaleX, Scale.ScaleY);
        }
        /// <summary>
        /// The target is the given scale plus delta, with a floor of 0.3. The strokes are
        /// transformed before Scale is updated because the ratio divides by the old Scale. Point is
        /// a struct, so the caller's value is not changed.
        /// </summary>
        public void SetScalePhoto(Point scale, double delta)
        {
            // 获得图像的中心点
            Point center = Contrast.TranslatePoint(new Point(Contrast.ActualWidth / 2, Contrast.ActualHeight / 2), ink);
            try
            {
                double newScaleX = scale.X + delta;
                scale.X = newScaleX < 0.3 ? 0.3 : newScaleX;
                double newScaleY = scale.Y + delta;
                scale.Y = newScaleY < 0.3 ? 0.3 : newScaleY;
            }
            finally
            {
                if (scale.X != Scale.ScaleX || scale.Y != Scale.ScaleY)
                {
                    Matrix matrix = new Matrix();
                    matrix.ScaleAt(scale.X / Scale.ScaleX, scale.Y / Scale.ScaleY, center.X, center.Y);
                    ink.Strokes.Transform(matrix, true);
                    Scale.ScaleX = scale.X;
                    Scale.ScaleY = scale.Y;
                }
            }
        }
        /// <summary>
        /// Sizes under 100 px or an empty stroke set are skipped to avoid extreme ratios. For
        /// example, a previous size of 800x600 with the image now 1000x750 gives min(0.8, 0.8) =
        /// 0.8, inverted to 1.25. The strokes are scaled about the old panned centre, then moved to
        /// the new panned centre.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            //修改Strokes的坐标
            if (sizeInfo.NewSize.Width < 100 || sizeInfo.PreviousSize.Width < 100 || sizeInfo.NewSize.Height < 100
                || sizeInfo.PreviousSize.Height < 100 || Contrast.ActualWidth < 100 || ink.Strokes.Count == 0)
                return;
            double scale = Math.Min(sizeInfo.PreviousSize.Width / Contrast.ActualWidth, sizeInfo.PreviousSize.Height / Contrast.ActualHeight);
            // 图片现在的大小比原来大scale倍
            scale = 1 / scale;
            // 获取旋转的中心
            Point center = new Point(sizeInfo.PreviousSize.Width / 2 + Translate.X, sizeInfo.PreviousSize.Height / 2 + Translate.Y);
            Matrix matrix = new Matrix();
            matrix.ScaleAt(scale, scale, center.X, center.Y);
            matrix.Translate(sizeInfo.NewSize.Width / 2 + Translate.X - center.X, sizeInfo.NewSize.Height / 2 + Translate.Y - center.Y);
            ink.Strokes.Transform(matrix, true);
        }
        /// <summary>
        /// Pans by polling the pointer every 20 ms. The loop stops on ink mode, multi-touch, a
        /// newer press or button release. Translation is limited to half the image size times the
        /// larger scale axis. For example, an image 400 wide at scale 1.5 gives maxX = 300.
        /// </summary>
        private async void CameraPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events that come from a stylus are ignored.
            if (e.StylusDevice != null) return;
            Point prev = e.GetPosition(CameraPanel);
            double maxScale = Math.Max(Scale.ScaleX, Scale.ScaleY);
            int sn = ++mouseIndex;
            //获取图片的大小
            double maxX = Contrast.ActualWidth / 2 * maxScale;
            double maxY = Contrast.ActualHeight / 2 * maxScale;
            while (true)
            {
                await Task.Delay(20);
                if (ink.InkMode != ElecInkMode.None || isManipulation || sn != mouseIndex || e.LeftButton != MouseButtonState.Pressed)
                    break;
                Point next = e.GetPosition(CameraPanel);
                double dx = next.X - prev.X;
                double dy = next.Y - prev.Y;
                if (dx == 0 && dy == 0)
                    continue;

                double x = Translate.X + dx;
                double y = Translate.Y + dy;
                if (x > maxX) x = maxX;
                else if (x < -maxX) x = -maxX;
                if (y > maxY) y = maxY;
                else if (y < -maxY) y = -maxY;
                // dx and dy are recomputed after clamping, so the strokes move exactly as far as
                // the image.
                dx = x - Translate.X;
                dy = y - Translate.Y;
                Translate.X = x;
                Translate.Y = y;
                //设置
                Matrix matrix = new Matrix();
                matrix.Translate(dx, dy);
                ink.Strokes.Transform(matrix, true);
                prev = next;
            }
        }
        /// <summary>
        /// Touch version of the mouse pan. It also ends when the touch point reports Up or the
        /// touch device becomes inactive.
        /// </summary>
        private async void CameraPanel_TouchDown(object sender, TouchEventArgs e)
        {
            Point prev = e.GetTouchPoint(CameraPanel).Position;
            double maxScale = Math.Max(Scale.ScaleX, Scale.ScaleY);
            int sn = ++mouseIndex;
            //获取图片的大小
            double maxX = Contrast.ActualWidth / 2 * maxScale;
            double maxY = Contrast.ActualHeight / 2 * maxScale;
            while (true)
            {
                TouchPoint? point = e.GetTouchPoint(CameraPanel);
                if (point == null || point.Action == TouchAction.Up) break;
                await Task.Delay(20);
                if (ink.InkMode != ElecInkMode.None || isManipulation || sn != mouseIndex || !e.TouchDevice.IsActive)
                    break;
                Point next = e.GetTouchPoint(CameraPanel).Position;
                double dx = next.X - prev.X;
                double dy = next.Y - prev.Y;
                if (dx == 0 && dy == 0)
                    continue;

                double x = Translate.X + dx;
                double y = Translate.Y + dy;
                if (x > maxX) x = maxX;
                else if (x < -maxX) x = -maxX;
                if (y > maxY) y = maxY;
                else if (y < -maxY) y = -maxY;
                dx = x - Translate.X;
                dy = y - Translate.Y;
                Translate.X = x;
                Translate.Y = y;
                //设置
                Matrix matrix = new Matrix();
                matrix.Translate(dx, dy);
                ink.Strokes.Transform(matrix, true);
                prev = next;
            }
        }
        /// <summary>
        /// Marking the right button handled stops it from reaching the controls underneath.
        /// </summary>
        private void CameraPanel_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
        #endregion
        /// <summary>
        /// Runs on the dispatcher so it can be called from any thread. It refreshes the thumbnail
        /// at once rather than waiting for the delay.
        /// </summary>
        public void ClearStroke()
        {
            Dispatcher.InvokeAsync(() =>
            {
                ink.Strokes.Clear();
                UpdateThum();
            });
        }
        private void Ink_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
        {
        }
        private bool isUpdateThumLater;
        /// <summary>
        /// Debounce: only one waiter runs at a time. A background task polls until more than 1000
        /// ms have passed since lastChange. For example, edits at 0 s and 0.5 s give an update at
        /// about 1.5 s.
        /// </summary>
        private async void UpdateThumLater()
        {
            if (isUpdateThumLater) return;
            isUpdateThumLater = true;
            await Task.Run(async () =>
            {
                while (true)
                {
                    var ts = DateTime.Now - lastChange;
                    if (ts.TotalMilliseconds > 1000) break;//不再操作超过1秒
                    await Task.Delay(20);
                }
            });
            isUpdateThumLater = false;
            UpdateThum();
        }
        /// <summary>
        /// Saves the strokes, then rebuilds the thumbnail. With no strokes, it clears Annotate and
        /// thumbnails the original file. Otherwise it renders CameraPanel over a rectangle moved by
        /// the current scale, rotation and pan, saves the result to the Annotate path and
        /// thumbnails that file.
        /// </summary>
        private void UpdateThum()
        {
            if (Photo == null)
                return;
            // Captured so that the background callbacks assign the thumbnail to this photo even if
            // Photo changes meanwhile.
            var photo = Photo;
            Photo.Stroke = ink.Strokes.Clone();
            Photo.InkSize = new System.Windows.Size(ink.ActualWidth, ink.ActualHeight);
            if (ink.Strokes.Count == 0)
            {
                Photo.Annotate = null;
                string? path = Photo.Path;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                Task.Run(() =>
                {
                    // The thumbnail is 250x160, built on a worker thread and assigned back on the
                    // dispatcher.
                    var img = BitmapExtensions.ToThumbnail(path, 250, 160);
                    if (img == null) return;
                    Dispatcher.InvokeAsync(() => photo.Thum = img);
                });
                return;
            }
            //有笔画 
            Rect rect = new Rect(0, 0, CameraPanel.ActualWidth, CameraPanel.ActualHeight);
            Point center = new Point(CameraPanel.ActualWidth / 2, CameraPanel.ActualHeight / 2);
            Matrix matrix = new Matrix();
            matrix.ScaleAt(Scale.ScaleX, Scale.ScaleY, center.X, center.Y);
            matrix.RotateAt(Rotate.Angle, center.X, center.Y);
            matrix.Translate(Translate.X, Translate.Y);
            rect.Transform(matrix);
            var content = CameraPanel.GetDrawingImage(rect);
            if (content != null)
            {
                // The previous Annotate value is passed to Save, and its return value becomes the
                // new path.
                Photo.Annotate = content.Save(Photo.Annotate);
                string? path = Photo.Annotate;
                Task.Run(() =>
                {
                    var img = BitmapExtensions.ToThumbnail(path, 250, 160);
                    if (img == null) return;
                    Dispatcher.InvokeAsync(() => photo.Thum = img);
                });

            }
        }
    }
}
