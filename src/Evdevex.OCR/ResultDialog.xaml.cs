/*
 * Shows an image's OCR text in a dialog and lets the user copy, export or retry it. The
 * constructor turns the image into JPEG bytes and sends them to the OCR helper on a worker thread.
 * The result and any error text are posted back to the UI thread. The copy and export actions
 * report success through a tip that hides after two seconds. A value converter in the same file
 * maps non-empty strings to true and maps true back to the binding parameter.
 */
using Evdevex.Core;
using Evdevex.Language;
using Microsoft.Win32;
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Evdevex.OCR
{
    /// <summary>ResultDialog.xaml 的交互逻辑</summary>
    public partial class ResultDialog
    {
        public Action<object> RediscernHandle;
        /// <summary>
        /// Optional callback run by Rediscern_Click when the CPU check passes; it may be null,
        /// hence the null-conditional call.
        /// </summary>
        private readonly Action ReStart;
        /// <summary>
        /// Raised by each ShowTip call so that only the newest tip hides the tip border.
        /// </summary>
        private int tipIndex = 0;

        public ResultDialog(BitmapSource img, Action reStart = null)
        {
            InitializeComponent();

            // Recognition starts only after InitializeComponent, because its callbacks write to
            // named controls.
            DiscernImage(img);
            ReStart = reStart;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Any value other than "zh", including a missing setting, switches to the localized
            // title.
            if (ConfigurationManager.AppSettings["language"] is not ("zh"))
                Title = LanguageHelper.GetLanMsg("Ocr_Window_Title");
        }

        private void DiscernImage(BitmapSource img)
        {
            var iStream = ImageHelper.ToStream(img, "Jpg");
            // When the image cannot be encoded, no request is made and the loading indicator stays
            // until StopLoading hides it.
            if (iStream is null)
                return;
            var data = iStream.ToArray();
            Task.Run(() =>
            {
                try
                {
                    var result = BaiduOCRHelper.Discern(data, (string error) =>
                    {
                        // The error callback may run off the UI thread, so the text is posted
                        // through the dispatcher.
                        Dispatcher.InvokeAsync(() =>
                        {
                            ErrorText.Text = error;
                        });
                    });
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // If StopLoading already collapsed the indicator, a late result is dropped
                        // and the dialog is left as the user set it.
                        if (loading.Visibility is Visibility.Visible)
                        {
                            loading.Visibility = Visibility.Collapsed;
                            // A null or whitespace-only result counts as a failure, and only the
                            // retry button is enabled.
                            if (!string.IsNullOrWhiteSpace(result))
                            {
                                txt.Text = result;
                                ReStack.Visibility = Visibility.Collapsed;
                                BottomStack.Visibility = Visibility.Visible;
                                hint.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                //识别失败
                                Rediscern.IsEnabled = true;
                            }
                        }
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Lets the user stop waiting; because loading becomes collapsed, DiscernImage ignores any
        /// later result.
        /// </summary>
        private void StopLoading(object sender, RoutedEventArgs e)
        {
            loading.Visibility = Visibility.Collapsed;
            Rediscern.IsEnabled = true;
        }

        private void Rediscern_Click(object sender, RoutedEventArgs e)
        {
            // The dialog closes first, then recognition restarts through ReStart or a new
            // OCRDialog, depending on CheckCpu.
            Close();
            if (StaticApp.Instance.CheckCpu())
            {
                ReStart?.Invoke();
            }
            else
            {
                new OCRDialog().Show();
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Copies only the selection; txt_SelectionChanged keeps CopyBtn disabled while nothing
            // is selected.
            Clipboard.SetText(txt.SelectedText);
            CopyHint(sender);
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(txt.Text);
            CopyHint(sender);
        }

        private void CopyHint(object sender)
        {
            ShowTip(LanguageHelper.GetLanMsg("Copy_Success"));
            if (sender is not Button btn)
                return;
            // The clicked button stays disabled for two seconds; CopyBtn is not re-enabled here
            // and waits for the next selection change.
            btn.IsEnabled = false;
            Task.Run(() =>
            {
                Thread.Sleep(2000);
                try
                {
                    // The sleep runs on a worker thread, so the re-enable is posted back to the
                    // dispatcher.
                    Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        if (!btn.Equals(CopyBtn))
                            btn.IsEnabled = true;
                    }));
                }
                catch
                {
                }
            });
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // The default file name is the number of seconds since the Unix epoch.
            var dialog = new SaveFileDialog
            {
                Filter = "Picture(*.txt)|*.txt",
                FileName = DateTimeOffset.Now.ToUnixTimeSeconds().ToString()
            };

            if (dialog.ShowDialog() is true)
            {
                // This StreamWriter constructor overwrites an existing file and writes UTF-8.
                var saveFile = new StreamWriter(dialog.FileName);
                saveFile.Write(txt.Text);
                saveFile.Close();

                ShowTip(LanguageHelper.GetLanMsg("Msg_Save_Success"));
            }
        }

        private void txt_SelectionChanged(object sender, RoutedEventArgs e)
        {
            CopyBtn.IsEnabled = !string.IsNullOrEmpty(txt.SelectedText);
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void ShowTip(string message)
        {
            // Example: tip A takes index 1, and tip B a second later takes index 2. When A's delay
            // ends, 1 differs from 2, so B stays visible for its full two seconds.
            var index = ++tipIndex;
            TipText.Text = message;
            TipBorder.Visibility = Visibility.Visible;
            await Task.Delay(2000);
            if (index == tipIndex)
                TipBorder.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns true only for a non-null, non-empty string value.
    /// </summary>
    public class StringToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is null || value.GetType() != typeof(string) || string.IsNullOrEmpty((string)value))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// When value is true, returns the parameter, converted with ChangeType if its type differs
        /// from targetType. For example, "3" with an int target gives 3. Otherwise DoNothing leaves
        /// the source unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is null || parameter is null)
            {
                return Binding.DoNothing;
            }
            if (!((bool)value))
            {
                return Binding.DoNothing;
            }
            if (!(parameter.GetType() == targetType))
            {
                return System.Convert.ChangeType(parameter, targetType);
            }
            return parameter;
        }
    }
}
