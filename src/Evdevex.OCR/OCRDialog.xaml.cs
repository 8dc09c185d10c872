/*
 * Shows a snapshot of the screen under a selection whose position and size are the grid's c1/r1
 * offsets and c2/r2 sizes. The user can move the selection or drag its edges and corners, and the
 * chosen area is cropped for recognition. FirstLoad captures the snapshot once after loading. A
 * press handled by Label_PreviewMouseLeftButtonDown runs CalculatePosition, which stores in Start,
 * ClickPosition and LT what kind of drag began; Label_PreviewMouseMove reads them to resize
 * through SetRect or to move, and SetBtn then repositions the button panel. Discern_Click scales
 * the selection to snapshot pixels, passes the crop to ResultDialog and closes the window.
 */
using Evdevex.Core;
using System;
using System.Configuration;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Point = System.Windows.Point;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using TextBox = System.Windows.Controls.TextBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Evdevex.OCR
{
    /// <summary>
    /// OCRDialog.xaml 的交互逻辑
    /// </summary>
    public partial class OCRDialog : Window
    {
        public OCRDialog()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // A missing setting reads as null, so anything but "zh" gets the English title.
            if (System.Configuration.ConfigurationManager.AppSettings["language"] != "zh")
            {
                this.Title = "Evdevex.OCR";
            }



            this.Loaded += FirstLoad;
        }

        private void FirstLoad(object sender, RoutedEventArgs e)
        {
            // Detaching first means the snapshot is taken for the first Loaded event only.
            this.Loaded -= FirstLoad;
            try
            {
                // The GDI+ bitmap is disposed after conversion; only the BitmapSource is kept,
                // both shown and later cropped. Any failure here closes the window.
                using (System.Drawing.Bitmap bitmap = ImageHelper.Snapshot())
                {
                    Bitmap = ImageHelper.BitmapToImage(bitmap);
                    img.Source = Bitmap;
                    this.MouseLeftButtonDown += OCRDialog_MouseLeftButtonDown;
                    grid.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                Close();
            }
        }

        private BitmapSource Bitmap { get; set; }
        /// <summary>
        /// Anchor of a resize: the corner opposite the one grabbed, or a corner of the opposite
        /// edge. (0,0) marks a move of the whole selection instead.
        /// </summary>
        private Point Start { get; set; }
        /// <summary>
        /// Runs on every left press. After a 50 ms delay, a press outside the grid, or any press
        /// while the selection has zero width, sets a centred default: offsets of 30% of the width
        /// and 20% of the height, size 40% by 60%, e.g. 300, 100, 400 and 300 in a 1000 by 500
        /// window. The button-up call then detaches any drag handlers; its null arguments are never
        /// read.
        /// </summary>
        private async void OCRDialog_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            await Task.Delay(50);
            if (!grid.IsMouseOver || c2.Width.Value == 0)
            {
                this.r1.Height = new GridLength(this.ActualHeight * 0.2);
                this.c1.Width = new GridLength(this.ActualWidth * 0.3);
                this.r2.Height = new GridLength(this.ActualHeight * 0.6);
                this.c2.Width = new GridLength(this.ActualWidth * 0.4);
                Label_PreviewMouseLeftButtonUp(null, null);
            }
        }

        /// <summary>
        /// Drag kind set by CalculatePosition: (0,0) makes moves do nothing; an X of 0 lets only
        /// the pointer's X change the selection, a Y of 0 only its Y; otherwise both coordinates
        /// follow the pointer.
        /// </summary>
        private Point ClickPosition { get; set; }
        private Point LT { get; set; }
        /// <summary>
        /// Move and release handlers are attached to the window only while the press is held, so
        /// tracking continues anywhere over the window.
        /// </summary>
        private void Label_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                CalculatePosition(e.GetPosition(this));
                this.PreviewMouseMove += Label_PreviewMouseMove;
                this.PreviewMouseLeftButtonUp += Label_PreviewMouseLeftButtonUp;
            }
            catch
            {
            }
        }
        private void Label_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.PreviewMouseMove -= Label_PreviewMouseMove;
                this.PreviewMouseLeftButtonUp -= Label_PreviewMouseLeftButtonUp;
            }
            catch
            {
            }
        }

        private void Label_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (ClickPosition.X == 0 && ClickPosition.Y == 0)
                return;

            Point p = e.GetPosition(this);
            try
            {
                // Moving adds the pointer's offset since the press to LT and clamps so the
                // selection stays inside the window with its size unchanged; e.g. LT (100, 50),
                // press (300, 200), pointer (320, 190) gives c1 120 and r1 40.
                if (Start.X == 0 && Start.Y == 0)
                {
                    c1.Width = new GridLength(Math.Min(this.ActualWidth - c2.Width.Value, Math.Max((LT.X + p.X - ClickPosition.X), 0)));
                    r1.Height = new GridLength(Math.Min(this.ActualHeight - r2.Height.Value, Math.Max((LT.Y + p.Y - ClickPosition.Y), 0)));
                    
                    SetBtn();
                    return;
                }
                if (ClickPosition.X == 0)
                {
                    SetRect(new Point(p.X, ClickPosition.Y));
                }
                else if (ClickPosition.Y == 0)
                {
                    SetRect(new Point(ClickPosition.X, p.Y));
                }
                else
                {
                    SetRect(p);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hit-tests against a band of 10 units on either side of each edge: three column zones by
        /// three row zones give four corners, four edges and the interior. A resize anchors Start
        /// at a far corner; the interior stores (0,0) in Start plus LT; a press in no zone clears
        /// ClickPosition.
        /// </summary>
        private void CalculatePosition(Point p)
        {
            if (p.X > c1.Width.Value - 10 && p.X < c1.Width.Value + 10)
            {
                if (p.Y > r1.Height.Value - 10 && p.Y < r1.Height.Value + 10)
                {
                    Start = new Point(c1.Width.Value + c2.Width.Value, r1.Height.Value + r2.Height.Value);
                    ClickPosition = p;
                    return;
                }

                if (p.Y >= r1.Height.Value + 10 && p.Y <= r1.Height.Value + r2.Height.Value - 10)
                {
                    Start = new Point(c1.Width.Value + c2.Width.Value, r1.Height.Value + r2.Height.Value);
                    ClickPosition = new Point(0, r1.Height.Value);
                    return;
                }

                if (p.Y > r1.Height.Value + r2.Height.Value - 10 && p.Y < r1.Height.Value + r2.Height.Value + 10)
                {
                    Start = new Point(c1.Width.Value + c2.Width.Value, r1.Height.Value);
                    ClickPosition = p;
                    return;
                }
            }
            else if (p.X >= c1.Width.Value + 10 && p.X <= c1.Width.Value + c2.Width.Value - 10)
            {
                if (p.Y > r1.Height.Value - 10 && p.Y < r1.Height.Value + 10)
                {
                    Start = new Point(c1.Width.Value + c2.Width.Value, r1.Height.Value + r2.Height.Value);
                    ClickPosition = new Point(c1.Width.Value, 0);
                    return;
                }
                if (p.Y >= r1.Height.Value + 10 && p.Y <= r1.Height.Value + r2.Height.Value - 10)
                {
                    Start = new Point(0, 0);
                    LT = new Point(c1.Width.Value, r1.Height.Value);
                    ClickPosition = p;
                    return;
                }

                if (p.Y > r1.Height.Value + r2.Height.Value - 10 && p.Y < r1.Height.Value + r2.Height.Value + 10)
                {
                    Start = new Point(c1.Width.Value, r1.Height.Value);
                    ClickPosition = new Point(c1.Width.Value + c2.Width.Value, 0);
                    return;
                }
            }
            else if (p.X > c1.Width.Value + c2.Width.Value - 10 && p.X < c1.Width.Value + c2.Width.Value + 10)
            {
                if (p.Y > r1.Height.Value - 10 && p.Y < r1.Height.Value + 10)
                {
                    Start = new Point(c1.Width.Value, r1.Height.Value + r2.Height.Value);
                    ClickPosition = p;
                    return;
                }
                if (p.Y >= r1.Height.Value + 10 && p.Y <= r1.Height.Value + r2.Height.Value - 10)
                {
                    Start = new Point(c1.Width.Value, r1.Height.Value);
                    ClickPosition = new Point(0, r1.Height.Value + r2.Height.Value);
                    return;
                }

                if (p.Y > r1.Height.Value + r2.Height.Value - 10 && p.Y < r1.Height.Value + r2.Height.Value + 10)
                {
                    Start = new Point(c1.Width.Value, r1.Height.Value);
                    ClickPosition = p;
                    return;
                }
            }
            ClickPosition = new Point(0, 0);
        }

        /// <summary>
        /// Rect normalises its two corners, so dragging past the anchor flips the selection rather
        /// than giving a negative size; e.g. Start (500, 400) and pointer (200, 100) give left 200,
        /// top 100, 300 by 300. Offsets are clamped between zero and the room left beside the new
        /// size.
        /// </summary>
        private void SetRect(Point p)
        {

            Rect rect = new Rect(Start, p);
            c1.Width = new GridLength(Math.Min(this.ActualWidth - rect.Width, Math.Max(rect.Left, 0)));
            c2.Width = new GridLength(rect.Width);
            r1.Height = new GridLength(Math.Min(this.ActualHeight - rect.Height, Math.Max(rect.Top, 0)));
            r2.Height = new GridLength(rect.Height);

            SetBtn();
        }

        /// <summary>
        /// Places the button panel only while it is visible: bottom-aligned with a -105 bottom
        /// margin when the selection's bottom is at least 110 units above the window's bottom;
        /// otherwise top-aligned with a -105 top margin if the top offset exceeds 100, else
        /// bottom-aligned with a margin of 5. It writes only when the placement changes, and the
        /// bottom-margin sign tells the two bottom-aligned cases apart.
        /// </summary>
        private void SetBtn()
        {
            if (BtnPanel.Visibility != Visibility.Visible)
            {
                return;
            }
            if (r1.Height.Value + r2.Height.Value > this.ActualHeight - 110)
            {
                if (r1.Height.Value > 100)
                {
                    if (BtnPanel.VerticalAlignment != VerticalAlignment.Top)
                    {
                        BtnPanel.VerticalAlignment = VerticalAlignment.Top;
                        BtnPanel.Margin = new Thickness(-88, -105, -88, 0);
                    }
                }
                else
                {
                    if (BtnPanel.VerticalAlignment != VerticalAlignment.Bottom)
                    {
                        BtnPanel.VerticalAlignment = VerticalAlignment.Bottom;
                        BtnPanel.Margin = new Thickness(-88, 0, -88, 5);
                    }
                }
            }
            else
            {
                if (BtnPanel.VerticalAlignment != VerticalAlignment.Bottom || BtnPanel.Margin.Bottom >= 0)
                {
                    BtnPanel.VerticalAlignment = VerticalAlignment.Bottom;
                    BtnPanel.Margin = new Thickness(-88, 0, -88, -105);
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Window units are scaled by the snapshot-to-window ratio and truncated; e.g. a 1920-pixel
        /// snapshot in a 1280-wide window gives 1.5, so an offset of 100 starts the crop at pixel
        /// 150.
        /// </summary>
        private void Discern_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Rect rect = new Rect(c1.Width.Value, r1.Height.Value, c2.Width.Value, r2.Height.Value);
                double scaleX = Bitmap.PixelWidth / this.ActualWidth;
                double scaleY = Bitmap.PixelHeight / this.ActualHeight;
                int X = (int)(rect.Left * scaleX);
                int Y = (int)(rect.Top * scaleY);
                Int32Rect vs = new Int32Rect(X, Y,
                    (int)(rect.Width * scaleX), (int)(rect.Height * scaleY));
                BitmapSource bitmap = ImageHelper.CutImage(Bitmap, vs);
                if (bitmap != null)
                {
                    this.Topmost = false;
                    this.Hide();
                    new ResultDialog(bitmap, null).ShowDialog();
                }
               
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
            finally
            {
                // Runs after the modal dialog returns, after an error and when the crop is null,
                // so each dialog serves one capture.
                Close();

            }
        }

    }
}
