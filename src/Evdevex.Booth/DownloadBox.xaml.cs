using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Evdevex.Helper;
using Evdevex.Language;

namespace Evdevex.Booth
{
    /// <summary>
    /// 下载 PPT 助手安装包，显示进度，下载后运行安装
    /// </summary>
    public partial class DownloadBox : Window
    {
        private readonly string _downloadUrl;
        private readonly WebClient _client = new WebClient();

        /// <summary>
        /// 安装结束：安装包路径
        /// </summary>
        public Action<string> Installed;

        /// <summary>
        /// 下载完成：下载地址、安装包路径
        /// </summary>
        public Action<string, string> Downloaded;

        public DownloadBox(string downloadUrl)
        {
            InitializeComponent();
            _downloadUrl = downloadUrl;
            Loaded += DownloadBox_Loaded;
        }

        private void DownloadBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribed so the download starts only once even if Loaded fires again.
            Loaded -= DownloadBox_Loaded;
            // The file name comes from the URL path. A URL ending in '/' gives an empty name, and
            // the fixed installer name is used instead.
            var name = Path.GetFileName(new Uri(_downloadUrl).LocalPath);
            var path = Path.Combine(Path.GetTempPath(), "EvdevexBooth", string.IsNullOrEmpty(name) ? "Evdevex.PPTHelper.exe" : name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            ProgressTip.Text = string.Format(LanguageHelper.GetLanMsg("Booth_Downloading"), 0);
            // WebClient raises these events through the context that started the download, here
            // the UI thread, so controls are set directly.
            _client.DownloadProgressChanged += (s, arg) =>
            {
                ProgressTip.Text = string.Format(LanguageHelper.GetLanMsg("Booth_Downloading"), arg.ProgressPercentage);
                DownloadProgress.Value = arg.ProgressPercentage;
            };
            _client.DownloadFileCompleted += (s, arg) => OnDownloaded(arg, path);
            _client.DownloadFileAsync(new Uri(_downloadUrl), path);
        }

        private async void OnDownloaded(AsyncCompletedEventArgs arg, string path)
        {
            // On cancel or failure the window stays open showing the error text. A cancel without
            // an Error leaves the tip empty.
            if (arg.Cancelled || arg.Error != null)
            {
                ProgressTip.Text = arg.Error?.Message;
                return;
            }
            // Downloaded fires before the installer runs. Installed fires after it exits or fails
            // to start.
            Downloaded?.Invoke(_downloadUrl, path);
            Hide();
            try
            {
                // The wait for the installer runs on a pool thread, so the hidden window's
                // dispatcher is not blocked.
                await Task.Run(() => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.WaitForExit());
            }
            catch (Exception ex)
            {
                ex.Error();
            }
            Installed?.Invoke(path);
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops any download still running before disposing the client.
            _client.CancelAsync();
            _client.Dispose();
            base.OnClosed(e);
        }
    }
}
