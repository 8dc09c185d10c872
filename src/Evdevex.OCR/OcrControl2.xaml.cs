/*
 * Overlay that dims a screen snapshot, lets the user draw one selection rectangle and drag it
 * around, and sends the selected pixels to ResultDialog for recognition. ShowOcrControl captures
 * the screen and resets the overlay. The first press on the background starts drawing; its release
 * cuts a hole in the mask and shows the buttons, and from then on presses on the rectangle move
 * it. EndOcrControl hides the overlay and restores what ShowOcrControl expects, including the
 * one-shot background handler, and the result dialog's callback can reopen the overlay.
 */
using Evdevex.Core;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using static Evdevex.Core.NativeMethods;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;

namespace Evdevex.OCR
{
    /// <summary>
    /// OcrControl2.xaml 的交互逻辑
    /// </summary>
    public partial class OcrControl2 : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public OcrControl2()
        {
            InitializeComponent();
            // With the control as its own DataContext, bindings resolve against its properties
            // such as BackImageSource.
            DataContext = this;
        }


        private BitmapSource backImageSource;
        public BitmapSource BackImageSource
        {
            get => backImageSource;
            set => SetProperty(ref backImageSource, value);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores and notifies only when Equals reports a change; CallerMemberName fills in the
        /// calling property's name.
        /// </summary>
        private void SetProperty<T>(ref T source, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (!Equals(value, source))
            {
                source = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        public void ShowOcrControl()
        {
            BackImageSource = GetBack();
            rectangle.Width = 0;
            rectangle.Height = 0;
            rectangle.Visibility = Visibility.Hidden;
            btnPanel.Visibility = Visibility.Collapsed;
            hint.Visibility = Visibility.Visible;
            Visibility = Visibility.Visible;
            // UpdateLayout makes ActualWidth and ActualHeight current before the full-size
            // geometry that serves as the mask's base is built.
            UpdateLayout();
            RectangleGeometry = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
        }

        private WriteableBitmap GetBack()
        {

            using (var bitmap = ImageHelper.Snapshot())
            {
                return ImageHelper.BitmapToImage(bitmap);
            }
        }

        /// <summary>
        /// Whole-control geometry: the mask's clip alone while nothing is selected or while moving,
        /// and minus the selection otherwise.
        /// </summary>
        RectangleGeometry RectangleGeometry;
        bool isMouseDown;
        /// <summary>
        /// Set once a rectangle has been drawn; presses on the rectangle then move it, and the
        /// background's release handler returns early.
        /// </summary>
        private bool canMoveRect = false;
        Point startPoint;
        private void back_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Detaching makes only the first press draw; EndOcrControl reattaches the handler. The
            // rectangle takes the control's own visibility, Visible after ShowOcrControl.
            back.PreviewMouseLeftButtonDown -= back_PreviewMouseLeftButtonDown;
            hint.Visibility = Visibility.Hidden;
            isMouseDown = true;
            startPoint = e.GetPosition(this);
            rectangle.Visibility = Visibility;
        }

        private void back_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!isMouseDown) return;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Rect normalises the press and current points, so dragging up or left still gives
                // a positive size; the rectangle's margin holds its top-left corner.
                Rect rect = new Rect(startPoint, e.GetPosition(this));
                rectangle.Width = rect.Width;
                rectangle.Height = rect.Height;
                rectangle.Margin = new Thickness(rect.X, rect.Y, 0, 0);
            }
        }

        private void back_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (canMoveRect) return;
            // Exclude subtracts the selection from the full geometry, leaving a hole in the mask
            // over the selected area.
            mask.Clip = Geometry.Combine(this.RectangleGeometry, new RectangleGeometry(new Rect(rectangle.Margin.Left, rectangle.Margin.Top, rectangle.Width, rectangle.Height)), GeometryCombineMode.Exclude, null);
            // The panel goes centred 20 units below the rectangle; if that overflows the bottom or
            // either side, it is centred inside the rectangle instead. E.g. top 900, height 150
            // and a 40-high panel in a 1080-high control give y 1070, which overflows, so y
            // becomes 955.
            double x = rectangle.Margin.Left + rectangle.Width / 2 - btnPanel.ActualWidth / 2;
            double y = rectangle.Margin.Top + rectangle.Height + 20;
            if (y + btnPanel.ActualHeight > ActualHeight)
            {
                y = rectangle.Margin.Top + rectangle.Height / 2 - btnPanel.ActualHeight / 2;
                x = rectangle.Margin.Left + rectangle.Width / 2 - btnPanel.ActualWidth / 2;
            }
            if (x - btnPanel.ActualWidth / 2 < 0)
            {
                y = rectangle.Margin.Top + rectangle.Height / 2 - btnPanel.ActualHeight / 2;
                x = rectangle.Margin.Left + rectangle.Width / 2 - btnPanel.ActualWidth / 2;
            }
            if (x + btnPanel.ActualWidth / 2 > ActualWidth)
            {
                y = rectangle.Margin.Top + rectangle.Height / 2 - btnPanel.ActualHeight / 2;
                x = rectangle.Margin.Left + rectangle.Width / 2 - btnPanel.ActualWidth / 2;
            }
            btnPanel.Margin = new Thickness(x, y, 0, 0);
            btnPanel.Visibility = Visibility.Visible;
            isMouseDown = false;
            canMoveRect = true;
        }

        bool isRectMouseDown;
        Point rectStartPoint;
        private void rectangle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (canMoveRect)
            {
                // While moving, the mask is unholed and the buttons hide; release restores both.
                mask.Clip = RectangleGeometry;
                isRectMouseDown = true;
                rectStartPoint = e.GetPosition(this);
                btnPanel.Visibility = Visibility.Hidden;
            }
        }

        private void rectangle_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!isRectMouseDown) return;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point newPos = e.GetPosition(this);
                // Adds the pointer's change since the previous event, then clamps so the rectangle
                // stays inside the control; e.g. a left of 10 moved by -30 gives -20, clamped to
                // 0.
                double top = rectangle.Margin.Top + newPos.Y - rectStartPoint.Y;
                double left = rectangle.Margin.Left + newPos.X - rectStartPoint.X;
                if (top < 0)
                    top = 0;
                if (top + rectangle.Height > ActualHeight)
                    top = ActualHeight - rectangle.Height;
                if (left < 0)
                    left = 0;
                if (left + rectangle.Width > ActualWidth)
                    left = ActualWidth - rectangle.Width;
                rectangle.Margin = new Thickness(left, top, 0, 0);
                // Resetting the reference point keeps each delta relative to the previous event.
                rectStartPoint = newPos;
            }
        }

        private void rectangle_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Recomputes the hole and button placement for the rectangle's new position, with the
            // same rules as after drawing.
            mask.Clip = Geometry.Combine(this.RectangleGeometry, new RectangleGeometry(new Rect(rectangle.Margin.Left, rectangle.Margin.Top, rectangle.Width, rectangle.Height)), GeometryCombineMode.Exclude, null);
            double x = rectangle.Margin.Left + rectangle.Width / 2 - btnPanel.ActualWidth / 2;
            double y = rectangle.Margin.Top + rectangle.Height + 20;
            if (y + btnPanel.ActualHeight > ActualHeight)
            {
                y = rectangle.Margin.Top + rectangle.Height / 2 - btnPanel.ActualHeight / 2;
                x = rectangle.Margin.Left + rectangle.Width / 2 - btnPanel.ActualWidth / 2;
            }
            if (x - btnPanel.ActualWidth / 2 < 0)
            {
                y = rectangle.Margin.Top + rectangle.Height / 2 - btnPanel.ActualHeight / 2;
                x = rectangle.Margin.Left + rectangle.Width / 2 - btnPanel.ActualWidth / 2;
            }
            if (x + btnPanel.ActualWidth / 2 > ActualWidth)
            {
                y = rectangle.Margin.Top + rectangle.Height / 2 - btnPanel.ActualHeight / 2;
                x = rectangle.Margin.Left + rectangle.Width / 2 - btnPanel.ActualWidth / 2;
            }
            btnPanel.Margin = new Thickness(x, y, 0, 0);
            btnPanel.Visibility = Visibility.Visible;
            isRectMouseDown = false;
        }

        /// <summary>
        /// Restores the state from before drawing, so the next ShowOcrControl starts fresh: moving
        /// off, mask unholed, background press handler reattached.
        /// </summary>
        public void EndOcrControl()
        {
            Visibility = Visibility.Hidden;
            btnPanel.Margin = new Thickness(0, 0, 0, 0);
            canMoveRect = false;
            mask.Clip = RectangleGeometry;
            back.PreviewMouseLeftButtonDown += back_PreviewMouseLeftButtonDown;
            StaticApp.Instance.IsBreaker = false;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            EndOcrControl();
        }

        private void Discern_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Rect rect = new Rect(rectangle.Margin.Left, rectangle.Margin.Top, rectangle.Width, rectangle.Height);
                // Control units are scaled to snapshot pixels by the size ratio and truncated;
                // e.g. a 2560-pixel snapshot in a 1280-wide control gives 2, so a left margin of
                // 100 becomes pixel 200.
                double scaleX = BackImageSource.PixelWidth / ActualWidth;
                double scaleY = BackImageSource.PixelHeight / ActualHeight;
                int X = (int)(rect.Left * scaleX);
                int Y = (int)(rect.Top * scaleY);
                Int32Rect vs = new Int32Rect(X, Y,
                    (int)(rect.Width * scaleX), (int)(rect.Height * scaleY));
                BitmapSource bitmap = ImageHelper.CutImage(BackImageSource, vs);
                if (bitmap != null)
                {
                    // The overlay ends before the modal dialog opens; the callback calls
                    // ShowOcrControl, which takes a fresh snapshot.
                    EndOcrControl();
                    new ResultDialog(bitmap, () =>
                    {
                        this.ShowOcrControl();
                    }).ShowDialog();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
            finally
            {
                //成功时已结束，重新识别时已重新打开：只结束仍在框选的界面
                if (canMoveRect)
                {
                    EndOcrControl();
                }
            }
        }
    }
}
