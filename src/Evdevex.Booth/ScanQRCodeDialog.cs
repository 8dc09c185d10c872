/*
 * Reads a QR code from the screen area behind a square viewfinder and opens the decoded web link.
 * Once the viewfinder border loads, its rectangle is stored in device pixels and a background loop
 * captures that region every 100 ms, decodes it and writes the frame to a temp file. The first
 * successful decode is marshalled to the UI thread, which sets the shared _finish flag to stop the
 * loop, opens http or https links through the shell, reports any other text in an error box, and
 * closes the dialog.
 */
using Evdevex.Camera.Models;
using Evdevex.Helper;
using Evdevex.Language;
using ServiceStack.Text;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Evdevex.Booth
{
    /// <summary>
    /// ScanQRCodeDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ScanQRCodeDialog
    {
        /// <summary>
        /// Shared by the capture loop and the UI thread; once true, the loop exits after its
        /// current pass and later decode callbacks do nothing.
        /// </summary>
        private bool _finish;
        private Int32Rect _rect { get; set; }
        public ScanQRCodeDialog()
        {
            InitializeComponent();
        }
        private void Border_Loaded(object sender, RoutedEventArgs e)
        {
            var data = sender as Border;
            if (data != null)
            {
                // The side is 80% of the window height. A 1600-wide, 1000-high window gives 800
                // with offsets 400 and 100, and at 150% scaling (M11 = 1.5, applied to both axes)
                // that becomes 600,150 and 1200 pixels square for CopyFromScreen.
                var size = ActualHeight * 0.8d;
                data.Width = size;
                data.Height = size;
                data.Visibility = Visibility.Visible;

                var source = PresentationSource.FromVisual(this);
                double dpiFactor = 1;
                if (source != null)
                {
                    dpiFactor = source.CompositionTarget.TransformToDevice.M11;
                }
                var point = new Rect((ActualWidth - size) / 2d * dpiFactor, (ActualHeight - size) / 2d * dpiFactor, size * dpiFactor, size * dpiFactor);
                var _rect = new Int32Rect((int)point.Left, (int)point.Top, (int)point.Width, (int)point.Height);
                this._rect = _rect;
                Task.Run(() =>
                {
                    ShotImg();
                });
            }
        }
        private async void ShotImg()
        {
            while (!_finish)
            {
                await Task.Delay(100);
                using var bitmap = new System.Drawing.Bitmap(_rect.Width, _rect.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // 从屏幕复制图片至以bitmap（将截图数据写入内存）
                using var g = System.Drawing.Graphics.FromImage(bitmap);
                try
                {
                    g.CopyFromScreen(_rect.X, _rect.Y, 0, 0, new System.Drawing.Size(_rect.Width, _rect.Height), System.Drawing.CopyPixelOperation.SourceCopy);
                }
                catch
                {
                    //截屏失败（如锁屏）时跳过这一帧，稍后再试
                    continue;
                }
                Scan(bitmap);
                // Every frame overwrites the same temp file, so only the latest capture remains.
                var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ScanQRCode.jpg");
                bitmap.Save(path);
            }
        }
        private void Scan(System.Drawing.Bitmap bitmap)
        {
            var url = QRCodeHelper.DecodeQRCode(bitmap);
            if (url != null && !string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        // Several frames can queue callbacks before the first one runs, so only
                        // the first one acts.
                        if (_finish) return;
                        _finish = true;

                        var isWebLink = Uri.TryCreate(url, UriKind.Absolute, out var uri)
                            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
                        try
                        {
                            // Text that is not a web link is sent into the catch block, so it is
                            // reported the same way as a failed launch.
                            if (!isWebLink)
                                throw new InvalidOperationException(url);
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                        }
                        catch
                        {
                            // The dialog drops Topmost and hides so it does not cover the message
                            // box.
                            Topmost = false;
                            Hide();
                            String message = LanguageHelper.GetLanMsg("Msg_ScanQR_Error_Tip");
                            String title = LanguageHelper.GetLanMsg("Msg_Error");
                            MessageBox.Show(message + "\r" + url, title);
                        }
                        finally
                        {
                            Close();
                        }
                    });
                }
                catch { }
            }
        }
        private void Rectangle_Click(object sender, RoutedEventArgs e)
        {
            // Setting the flag before closing stops the capture loop.
            _finish = true;
            Close();
        }
    }
}
