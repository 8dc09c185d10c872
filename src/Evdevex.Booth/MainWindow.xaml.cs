/*
 * Hosts the camera booth's main screen and routes input from several sources to the view model and
 * the Camera control. A Win32 hook receives string commands from booth hardware and the wireless
 * camera through WM_COPYDATA and sends them to ListenBtnMsg. The window also drives the toolbar
 * slide animation, popup dismissal on touch and mouse presses, camera adjustment sliders,
 * countdown snapshots, fill-light levels, drag scrolling, language choice and keyboard chords. The
 * DataContext is set in OnInitialized and the hook is added in OnSourceInitialized, and most
 * handlers depend on both having run.
 */
using Evdevex.Booth.Tools;
using Evdevex.Booth.ViewModels;
using Evdevex.Camera;
using Evdevex.Controls;
using Evdevex.Controls.Converters;
using Evdevex.Core;
using Evdevex.Helper;
using Evdevex.Language;
using Evdevex.OCR;
using Microsoft.Win32;
using ServiceStack.Text;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Size = System.Windows.Size;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace Evdevex.Booth
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Touch gate: while true, Grid_PreviewTouchDown returns at once and leaves popups open.
        /// ToolsGrid_PreviewTouchUp sets it back to false.
        /// </summary>
        private bool isflag = false;

        /// <summary>
        /// Drag-scroll state, keyed by the element that raised MouseMove. Each entry holds the
        /// ScrollViewer to scroll and the last pointer position relative to that viewer. An entry
        /// is added on the first move with the left button down, updated on each later move, and
        /// removed on a move with the button up. A null viewer records that no ancestor
        /// ScrollViewer was found, so the tree search is not repeated during that drag.
        /// </summary>
        private readonly Dictionary<object, (ScrollViewer viewer, System.Windows.Point point)> listScrollMove =
        new Dictionary<object, (ScrollViewer viewer, System.Windows.Point point)>();

        /// <summary>
        /// Collects every ToggleButton whose Loaded event reaches ToggleButton_Loaded. Loaded can
        /// fire more than once, so one toggle may appear several times. ResetContrastToggle only
        /// unchecks them, so repeated entries change nothing.
        /// </summary>
        private readonly List<ToggleButton> fullStateToggles = new List<ToggleButton>();
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each time the window is activated it releases any mouse capture and calls
        /// Camera.BreakCamera(false). Min_Click calls it with true before minimizing. Exceptions
        /// are swallowed so base.OnActivated always runs.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            try
            {
                Mouse.Capture(null);
                Camera.BreakCamera(false);
            }
            catch (Exception) { }
            base.OnActivated(e);
        }

        /// <summary>
        /// Passes a null source, so CloseAllPopup makes no exception for popPhoto and closes every
        /// open popup when the window loses focus.
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
            CloseAllPopup(null);
            base.OnDeactivated(e);
        }

        /// <summary>
        /// The view model is created here, before Loaded, so any handler that casts DataContext to
        /// MainWindowViewModel finds it. The view model also receives a reference to this window.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            DataContext = new MainWindowViewModel(this);
            Loaded += FirstLoaded;
        }

        private void FirstLoaded(object sender, RoutedEventArgs e)
        {
            Task.Run(async () =>
           {
               await Task.Delay(1000);
           });
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The HWND exists only from OnSourceInitialized on, so the hook can't be added
            // earlier. After this, WndProc sees every message sent to the window.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        }

        /// <summary>
        /// Always returns IntPtr.Zero. Only WM_COPYDATA is marked handled, so every other message,
        /// including the device message, still reaches WPF's normal processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (msg == NativeMethods.WM_COPYDATA) // 展台按键与无线摄像头的消息
            {
                // lparam points to a COPYDATASTRUCT whose lpData is used as the command string.
                // ListenBtnMsg is async void, so the hook returns as soon as the command reaches
                // its first await (for example the 3 s delay of "killBooth").
                ListenBtnMsg(System.Runtime.InteropServices.Marshal.PtrToStructure<COPYDATASTRUCT>(lparam).lpData);
                handled = true;
            }
            if (msg == 537) // 侦听到 USB插拔消息
            {
                // Only the wparam event code 0x8004 is acted on; other device-change codes fall
                // through.
                var fqparam = wparam.ToInt32();
                if (fqparam == 0x8004)//--usb拔出
                {
                    USBRemoveEventHandler();
                }
            }

            return IntPtr.Zero;
        }

        private void USBRemoveEventHandler()
        {
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            // Pairs with OnActivated: the camera gets BreakCamera(true) on minimize and
            // BreakCamera(false) when the window is activated again.
            Camera.BreakCamera(true);
            WindowState = WindowState.Minimized;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Shutdown ends the whole application, including any modeless windows such as the QR
            // scan dialog.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Slides the left and right toolbars to the opposite sides over 600 ms. Their switch
        /// buttons then move over 100 ms, starting at 600 ms. Every animation targets index 3 of
        /// each element's RenderTransform TransformGroup, so that index must hold a
        /// TranslateTransform in the XAML.
        /// </summary>
        private void SwitchLeftRightToolPositionClick(object sender, RoutedEventArgs e)
        {
            Storyboard storyboard = new Storyboard();
            // The toolbars count as on their home side when the named translate X is within 1 unit
            // of 0. This tolerates small rounding left by a finished animation.
            bool isOnLeft = Math.Abs(leftToolBarTranslateTransform.X) < 1;
            if (isOnLeft)
            {
                // The arrow styles are swapped before the animation starts, so each switch button
                // points back toward the side its bar is leaving.
                leftBarSwitchButton.Style = this.Resources["tg_switch_right"] as Style;
                rightBarSwitchButton.Style = this.Resources["tg_switch_left"] as Style;
            }
            else
            {
                leftBarSwitchButton.Style = this.Resources["tg_switch_left"] as Style;
                rightBarSwitchButton.Style = this.Resources["tg_switch_right"] as Style;
            }

            // The travel distance is the window width in screen-visual units minus the core bar
            // width minus a 20-unit margin. Example: ActualWidth 1920, ratio 1.25 and leftCoreBar
            // 80 give 1536 - 80 - 20 = 1436, so the left bar moves from 0 to 1436.
            var leftWidth = ActualWidth / ScreenTool.ScreenVisualRatio - leftCoreBar.ActualWidth - 20;
            var ani = new DoubleAnimation()
            {
                From = isOnLeft ? 0 : leftWidth,
                To = isOnLeft ? leftWidth : 0,
                Duration = new Duration(new TimeSpan(0, 0, 0, 0, 600))
            };
            storyboard.Children.Add(ani);
            Storyboard.SetTarget(ani, leftToolBar);
            Storyboard.SetTargetProperty(ani, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)"));


            var leftButtonWidth = leftToolBar.ActualWidth;
            // ani2 has no From, so it starts at the button's current offset. It shifts the switch
            // button by the whole left toolbar width, or back to 0, once the 600 ms slide has
            // ended.
            var ani2 = new DoubleAnimation()
            {
                To = isOnLeft ? -leftButtonWidth : 0,
                BeginTime = new TimeSpan(0, 0, 0, 0, 600),
                Duration = new Duration(new TimeSpan(0, 0, 0, 0, 100))
            };
            storyboard.Children.Add(ani2);
            Storyboard.SetTarget(ani2, leftBarSwitchButton);
            Storyboard.SetTargetProperty(ani2, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)"));


            var rightWidth = ActualWidth / ScreenTool.ScreenVisualRatio - rightCoreBar.ActualWidth - 20;
            // Mirrors the left bar: the right bar moves toward negative X by its own computed
            // width.
            var ani3 = new DoubleAnimation()
            {
                From = isOnLeft ? 0 : -rightWidth,
                To = isOnLeft ? -rightWidth : 0,
                Duration = new Duration(new TimeSpan(0, 0, 0, 0, 600))
            };
            storyboard.Children.Add(ani3);
            Storyboard.SetTarget(ani3, rightToolBar);
            Storyboard.SetTargetProperty(ani3, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)"));

            var rightButtonWidth = rightToolBar.ActualWidth;
            var ani4 = new DoubleAnimation()
            {
                To = isOnLeft ? rightButtonWidth : 0,
                BeginTime = new TimeSpan(0, 0, 0, 0, 600),
                Duration = new Duration(new TimeSpan(0, 0, 0, 0, 100))
            };
            storyboard.Children.Add(ani4);
            Storyboard.SetTarget(ani4, rightBarSwitchButton);
            Storyboard.SetTargetProperty(ani4, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.X)"));
            storyboard.Begin();
        }

        /// <summary>
        /// Writes a slider's value back to an int property on its binding source through
        /// reflection, then tells the camera which property changed. Example: NewValue 12.7 over a
        /// source value of 12 stores (int)12.7 = 12, which truncates, and still calls
        /// ChangeConstraints because 12 != 12.7. NewValue 13.0 over a source value of 13 returns
        /// early.
        /// </summary>
        private void Ajusts_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sender is not Slider slider) return;
            var expression = slider.GetBindingExpression(Slider.ValueProperty);
            if (expression == null) return;
            var ps = expression.ResolvedSource.GetType().GetProperty(expression.ResolvedSourcePropertyName);
            if (ps == null) return;
            var v = ps.GetValue(expression.ResolvedSource);
            // Non-int sources are skipped. An unchanged value returns before ChangeConstraints, so
            // a value pushed from the source into the slider does not send a second camera update.
            if (v is not int || (int)v == e.NewValue) return;
            ps.SetValue(expression.ResolvedSource, (int)e.NewValue);
            Camera.ChangeConstraints(expression.ResolvedSourcePropertyName);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Camera.RestoreConstraints();
        }

        /// <summary>
        /// Requests "ReStartCamera" and keeps the focus button disabled for 7 s, so the restart
        /// can't be triggered again during that time. The method uses the btnFocus field rather
        /// than its arguments, so ListenBtnMsg can call it with nulls.
        /// </summary>
        private async void BtnFocus_Click(object sender, RoutedEventArgs e)
        {
            btnFocus.IsEnabled = false;
            Camera.ChangeConstraints("ReStartCamera");
            await Task.Delay(7000);
            btnFocus.IsEnabled = true;
        }

        private void RightBar2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the press handled so it stops bubbling from the second right bar to its
            // ancestors.
            e.Handled = true;
        }

        private void BtnContrast_Checked(object sender, RoutedEventArgs e)
        {
            (DataContext as MainWindowViewModel)?.ExecuteContrast.Execute(null);
        }

        private void BtnContrast_Unchecked(object sender, RoutedEventArgs e)
        {
            (DataContext as MainWindowViewModel)?.ExecuteUnContrast.Execute(null);
        }

        private void BtnSaveImage_Checked(object sender, RoutedEventArgs e)
        {
            // RightBar1 is only hidden and keeps its layout space while RightBar2 is shown in its
            // place.
            RightBar1.Visibility = Visibility.Hidden;
            RightBar2.Visibility = Visibility.Visible;
        }

        private async void BtnSaveImage_Unchecked(object sender, RoutedEventArgs e)
        {
            // Waits about 10 ms before swapping back. RightBar2 is then collapsed, so it stops
            // taking layout space.
            await Task.Delay(10);
            RightBar1.Visibility = Visibility.Visible;
            RightBar2.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs the WMI Win32_Processor query on the thread pool, so the UI thread does not block.
        /// The name is cached in StaticApp.Instance.CpuName and queried only while that is empty.
        /// If several processors are returned, the last name wins.
        /// </summary>
        private async Task GetCpuName()
        {
            await Task.Run(() =>
            {
                if (string.IsNullOrEmpty(StaticApp.Instance.CpuName))
                {
                    using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
                    using var results = searcher.Get();
                    foreach (ManagementObject queryObj in results)
                    {
                        StaticApp.Instance.CpuName = queryObj["Name"].ToString();
                    }
                }
            });
        }

        /// <summary>
        /// Fetches the CPU name first because CheckCpu decides which OCR path to take. If CheckCpu
        /// passes, the inline OCR control is shown and IsBreaker is set. Otherwise the modal
        /// OCRDialog is shown, and the button is re-enabled 50 ms after the dialog closes, even if
        /// it threw. The Alt+A+H chord calls this with btnDiscern and null args.
        /// </summary>
        private async void BtnDiscern_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement button)
                return;
            await GetCpuName();
            if (StaticApp.Instance.CheckCpu())
            {
                ocr.ShowOcrControl();
                StaticApp.Instance.IsBreaker = true;
            }
            else
            {
                try
                {
                    var ocrDialog = new OCRDialog();
                    ocrDialog.ShowDialog();
                }
                finally
                {
                    await Task.Delay(50);
                    button.IsEnabled = true;
                }
            }
        }

        private void ScanQRCode_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ScanQRCodeDialog();
            // Show keeps the dialog modeless, so the main window stays usable while it is open.
            // The menu popup is closed right after.
            dialog.Show();
            popMenu.IsOpen = false;


        }

        private void TitleImage_Init(object sender, EventArgs e)
        {
        }

        private void Version_Load(object sender, RoutedEventArgs e)
        {
            if (sender is TextBlock textBlock)
            {
                // Uses the file version of the main module, with "V" in front. If no version is
                // available, the TextBlock keeps its XAML text.
                var version = Process.GetCurrentProcess().MainModule?.FileVersionInfo;
                if (!string.IsNullOrEmpty(version?.FileVersion))
                {
                    textBlock.Text = "V" + version.FileVersion;
                }
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            popMenu.IsOpen = false;
            aboutImg.Visibility = Visibility.Visible;
            aboutMask.Visibility = Visibility.Visible;
        }

        private void Open_Web_Link(object sender, RoutedEventArgs e)
        {
            if (sender is Hyperlink link)
            {
                // UseShellExecute lets the system's default handler open the URI. On .NET Core,
                // Process.Start does not use the shell by default.
                Process.Start(new ProcessStartInfo(link.NavigateUri.ToString()) { UseShellExecute = true });
            }
        }

        private void About_Close(object sender, RoutedEventArgs e)
        {
            aboutImg.Visibility = Visibility.Collapsed;
            aboutMask.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Dispatches command strings from WndProc. Empty strings are ignored, as is any command
        /// that arrives while DataContext is not a MainWindowViewModel. Exact names are matched
        /// first, and the prefixed wireless commands are handled in default.
        /// </summary>
        private async void ListenBtnMsg(string msg)
        {
            if (string.IsNullOrEmpty(msg) || DataContext is not MainWindowViewModel mainWindow)
            {
                return;
            }
            switch (msg)
            {
                case "usbDeviceChange":
                    // Fire-and-forget: the method does not await this. After a 1 s pause,
                    // LoadCameras runs on a thread-pool thread, not the UI thread.
                    Task.Run(async () =>
                    {
                        await Task.Delay(1000);
                        Camera.LoadCameras();
                    });
                    break;
                case "photo":
                    mainWindow.OnSnapshot();
                    break;
                case "rotateAntiClock":
                    // The anticlockwise command rotates by +90 and the clockwise command by -90.
                    // The Alt+A+D chord also uses +90.
                    mainWindow.OnRotate(90);
                    break;
                case "rotateClock":
                    mainWindow.OnRotate(-90);
                    break;
                case "zoomIn":
                    mainWindow.OnScale(0.05);
                    break;
                case "zoomOut":
                    mainWindow.OnScale(-0.05);
                    break;
                case "lightUp":
                    // Brightness rises by one only while it is at most Max-1, so it never passes
                    // the maximum. Example with MaxBrightness 64: 63 becomes 64, and at 64 the
                    // check 64 > 63 stops it.
                    if (Camera.CameraSetting == null || Camera.CameraSetting.Brightness > Camera.CameraSetting.MaxBrightness - 1) break;
                    Camera.CameraSetting.Brightness++;
                    Camera.ChangeConstraints("Brightness");
                    break;
                case "lightDown":
                    // Mirror of lightUp: brightness falls only while it is at least Min+1, so it
                    // stays at or above MinBrightness.
                    if (Camera.CameraSetting == null || Camera.CameraSetting.Brightness < Camera.CameraSetting.MinBrightness + 1)
                        break;
                    Camera.CameraSetting.Brightness--;
                    Camera.ChangeConstraints("Brightness");
                    break;
                case "focus":
                    // Queued on the dispatcher because BtnFocus_Click changes btnFocus.IsEnabled,
                    // which must happen on the UI thread.
                    Dispatcher.InvokeAsync(() =>
                    {
                        BtnFocus_Click(null, null);
                    });
                    break;
                case "freeze":
                    Camera.IsLocked = !Camera.IsLocked;
                    break;
                case "DpiChange":
                    if (EvdevexMsgBox.Show($"检测到你的屏幕分辨率发生变化，可重新启动展台获得更佳的界面显示", "提示", "重启展台", "取消"))
                    {
                        // Starts a second process from the current executable with a fixed
                        // argument. This branch does not close the running instance.
                        Process.Start(Environment.ProcessPath, "8D6C387F-67B5-471B-BD5B-54F962DC6FE9");
                    }
                    break;
                case "fillLightLevel9":
                case "fillLightLevel10":
                case "fillLightLevel11":
                case "fillLightLevel12":
                    // Maps the hardware level names onto the same 0-3 range that FillLightChange
                    // uses: 9→1, 10→2, 11→3 and 12→0.
                    var flEndIndex = int.Parse(msg.Replace("fillLightLevel", ""));
                    flEndIndex = flEndIndex == 12 ? 0 : flEndIndex - 8;
                    Camera.FillLightLevel = flEndIndex;
                    break;
                case "killBooth":
                    // Waits 3 s, then ends every process named Evdevex.Booth, which includes this
                    // one.
                    await Task.Delay(3000);
                    KillBooth();
                    break;
                default:
                    // Prefix commands: "wirelessdata" is 12 characters and "wirelessresolution" is
                    // 18. The length checks require at least one character after the prefix, and
                    // only that remainder is passed on. Any other unknown string is ignored.
                    if (msg.Length > 12 && msg.Substring(0, 12) == "wirelessdata")
                    {
                        Camera.SetFrameByWireless(msg.Substring(12, msg.Length - 12));
                    }
                    else if (msg.Length > 18 && msg.Substring(0, 18) == "wirelessresolution")
                    {
                        Camera.SetResolutionByWireless(msg.Substring(18, msg.Length - 18));
                    }
                    break;
            }
        }

        private static void KillBooth()
        {
            // Finds processes by name, so any other running instances are killed as well.
            var procs = Process.GetProcessesByName("Evdevex.Booth");
            if (procs == null || procs.Length == 0) return;
            foreach (var p in procs)
            {
                p.Kill();
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            btnMenu.IsChecked = false;
            btnDevices.IsChecked = false;
        }

        private void Grid_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // While isflag is set, touches are ignored here and no popup is closed.
            if (isflag == true)
            {
                return;
            }
            if (e.Source == RightBar2)
            {
                return;
            }
            // Touches inside a popup's own visual tree must not close that popup.
            if (SourceIsPopup(e.Source as DependencyObject))
            {
                return;
            }

            CloseAllPopup(e.Source);
            // Releases any stylus capture after the popups are closed, so the next touch is not
            // routed to a previously captured element.
            Stylus.Capture(null);
        }

        /// <summary>
        /// Same as Grid_PreviewTouchDown, but without the isflag gate and without releasing stylus
        /// capture.
        /// </summary>
        private void Grid_PreviewTouchDown1(object sender, TouchEventArgs e)
        {
            if (e.Source == RightBar2)
            {
                return;
            }
            if (SourceIsPopup(e.Source as DependencyObject))
            {
                return;
            }
            CloseAllPopup(e.Source);
        }

        private void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press already handled by an earlier handler does not dismiss popups.
            if (e.Handled)
            {
                return;
            }
            if (SourceIsPopup(e.Source as DependencyObject))
            {
                return;
            }

            CloseAllPopup(e.Source);
        }

        /// <summary>
        /// Works in two stages. If the resolution or devices popup is open, only those two close
        /// and the method returns, so another press is needed to close the rest. Otherwise every
        /// open Popup directly in ToolsGrid closes, except popPhoto when the press came from
        /// btnPhotographed or btnExpand. The three popup toggles are then unchecked.
        /// </summary>
        private void CloseAllPopup(object source)
        {
            if (popResolution.IsOpen || popDevices.IsOpen)
            {
                popResolution.IsOpen = false;
                popDevices.IsOpen = false;
                return;
            }

            foreach (var child in ToolsGrid.Children)
            {
                if (child is Popup popup && popup.IsOpen)
                {
                    if (source != null && ((source.Equals(btnPhotographed) || source.Equals(btnExpand)) && popup.Equals(popPhoto)))
                    { }
                    else
                    {
                        popup.IsOpen = false;
                    }
                }

            }

            // These toggles are reset on every call that gets this far, even when their popups
            // were already closed.
            btnEraserPopup.IsChecked = false;
            btnInkPopup.IsChecked = false;
            btnAdjust.IsChecked = false;
        }

        private bool SourceIsPopup(DependencyObject obj)
        {
            while (obj != null)
            {
                // Popup content lives in a separate visual tree whose root is an internal WPF type
                // named PopupRoot. Matching that name detects presses inside any open popup.
                if (obj is Popup || obj.GetType().Name == "PopupRoot")
                    return true;
                obj = VisualTreeHelper.GetParent(obj);
            }
            return false;
        }

        private void Button_Initialized(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Any selection in a preview list closes the four menu toggles. Lists other than the one
        /// with Uid "Paper" also clear the view model's IsOpenPhoto.
        /// </summary>
        private void Preview_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox list && list.SelectedItem != null)
            {
                btnPaper.IsChecked = false;
                btnDevices.IsChecked = false;
                btnResolution.IsChecked = false;
                btnMenu.IsChecked = false;
                if (list.Uid != "Paper")
                {
                    if (DataContext is MainWindowViewModel vm)
                        vm.IsOpenPhoto = false;
                }
            }
        }

        private async void Grid_Initialized(object sender, EventArgs e)
        {
        }


        private void InkPopup_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The button's content is a number of seconds. It is turned into 100 ms ticks, and a
        /// snapshot is taken at zero. Example: "3" gives 30 ticks, about 3 s. The countdown cancels
        /// without a snapshot if the current device's Label changes or becomes null. It never
        /// starts when there is no device or its label is empty.
        /// </summary>
        private void Countdown_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || !int.TryParse(btn.Content.ToString(), out var times)) return;
            // 乘以10
            times *= 10;
            var id = this.Camera.CurrentDevice?.Label;
            if (string.IsNullOrEmpty(id)) return;
            var timer = new DispatcherTimer();
            timer.Tick += (s, v) =>
            {
                // The device label read at the start is compared on every tick, so switching
                // cameras stops the timer.
                var isCurrent = id == this.Camera.CurrentDevice?.Label;
                if (!isCurrent || --times <= 0)
                {
                    if (isCurrent)
                    {
                        if (this.DataContext is MainWindowViewModel mainWindow)
                            mainWindow.ExecuteSnapshot.Execute(null);
                    }
                    CountdownPanel.Visibility = Visibility.Collapsed;
                    timer.Stop();
                    return;
                }
                // Shows whole seconds rounded up. Example: times 29 to 20 show 3, 19 to 10 show 2,
                // and 9 to 1 show 1. The text is set only when it changes.
                var ltxt = (times / 10 + 1).ToString();
                if (CountdownText.Text != ltxt)
                    CountdownText.Text = ltxt;
            };
            timer.Interval = TimeSpan.FromMilliseconds(100);
            timer.Start();
            this.CountdownText.Text = btn.Content.ToString();
            this.CountdownPanel.Visibility = Visibility.Visible;
            // Unchecks the delay toggle so its menu closes once the countdown starts.
            btnYanshi.IsChecked = false;
        }

        private void FillLightLevelChange(object sender, RoutedEventArgs e)
        {

            if (sender is FrameworkElement btn)
            {
                var repeatBtn = btn.TemplatedParent as FrameworkElement;
            }
        }

        private void FillLightChange(object sender, MouseButtonEventArgs e)
        {
            // Turns the click position into a fraction of the slider width. The thresholds 1/6,
            // 1/2 and 5/6 lie halfway between the four stops at 0, 1/3, 2/3 and 1. Example: width
            // 300 and x 120 give 0.4, which is level 1. Clicks left of the slider count as 0 and
            // clicks right of it as 3.
            var p = e.GetPosition(FillLightLevelSlider).X / FillLightLevelSlider.ActualWidth;
            if (p < 1 / 6.0)
            {
                Camera.FillLightLevel = 0;
                return;
            }
            else if (p < 0.5)
            {
                Camera.FillLightLevel = 1;
                return;
            }
            else if (p < 5 / 6.0)
                Camera.FillLightLevel = 2;
            else
                Camera.FillLightLevel = 3;
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes 5 to the view's maximize command.
            UniformView.ExecuteMaxModeCommand?.Execute(5);
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            EvdevexRestoreDialog.TryOpenEvdevexRestoreDialog(this.Camera, this);
        }

        private void aboutImg_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            // The ScrollViewer search starts at the sender itself. If sender is not a
            // FrameworkElement, the search finds nothing and a null-viewer entry is stored.
            var element = sender as FrameworkElement;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // 按键按下，获取横向和纵向滑动偏量
                if (this.listScrollMove.ContainsKey(sender))
                {
                    var o = listScrollMove[sender];
                    if (o.viewer != null)
                    {
                        var p = e.GetPosition(o.viewer);
                        // The delta is measured in the viewer's coordinates and subtracted from
                        // the offsets, so content follows the pointer. Example: moving from
                        // (100,200) to (90,230) raises HorizontalOffset by 10 and lowers
                        // VerticalOffset by 30.
                        var x = p.X - o.point.X;
                        var y = p.Y - o.point.Y;
                        // The anchor is updated before scrolling, so the next delta is measured
                        // from this position rather than from the start of the drag.
                        this.listScrollMove[sender] = (o.viewer, p);
                        // An axis whose scrollbar is Disabled is left untouched.
                        if (o.viewer.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled)
                        {
                            o.viewer.ScrollToHorizontalOffset(o.viewer.HorizontalOffset - x);
                        }
                        if (o.viewer.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
                        {
                            o.viewer.ScrollToVerticalOffset(o.viewer.VerticalOffset - y);
                        }
                    }
                }
                else
                {
                    ScrollViewer sViewer = null;
                    DependencyObject parentObject = element;
                    //获取列表的ScrollViewer 
                    while (parentObject != null)
                    {
                        var viewer = parentObject as ScrollViewer;
                        if (viewer != null)
                        {
                            sViewer = viewer;
                            break;
                        }
                        else
                        {
                            parentObject = VisualTreeHelper.GetParent(parentObject);
                        }
                    }
                    if (sViewer != null)
                    {
                        var p = e.GetPosition(sViewer);
                        listScrollMove.Add(sender, (sViewer, p));
                    }
                    else
                    {
                        listScrollMove.Add(sender, (null, new System.Windows.Point(0, 0)));
                    }
                }
            }
            else
            {
                // Releasing the button clears the entry, so the next drag searches for its viewer
                // and anchors again.
                listScrollMove.Remove(sender);
            }
        }

        public void ResetContrastToggle()
        {
            foreach (var toggle in fullStateToggles)
            {
                toggle.IsChecked = false;
            }
        }

        private void ToggleButton_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton)
            {
                fullStateToggles.Add(sender as ToggleButton);
            }
        }

        private void UniformView_IsMaxChanged(object sender, RoutedEventArgs e)
        {
            // When the view leaves its maximized mode, every registered toggle is unchecked.
            if (!UniformView.IsMax)
            {
                ResetContrastToggle();
            }
        }

        private void Language_InitList(object sender, EventArgs e)
        {
            if (sender is not ListBox listBox)
                return;
            // Each item pairs the enum name, which is saved to config and compared with
            // LanguageHelper.Language, with the display name from LanguageHelper.
            var list = new List<Tuple<string, string>>();
            foreach (LanguageType type in Enum.GetValues(typeof(LanguageType)))
            {
                list.Add(new Tuple<string, string>(type.ToString(), LanguageHelper.GetLanguageName(type)));
            }
            listBox.ItemsSource = list;

            // Selects the entry for the current language, or the first entry if none matches.
            // Setting this raises Language_SelectionChanged, which returns at once because the
            // language is unchanged.
            listBox.SelectedValue = list.FirstOrDefault(x => x.Item1 == LanguageHelper.Instance.Language) ?? list.First();
        }

        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns when nothing changes, including the selection set by Language_InitList.
            if (sender is not ListBox listBox || listBox.SelectedValue is not Tuple<string, string> item || LanguageHelper.Instance.Language == item.Item1)
                return;
            try
            {
                if (LanguageHelper.Instance.Language == item.Item1)
                    return;
                // The choice is saved under appSettings "language" in the executable's config
                // before it is applied. If that key is missing, the indexer yields null, the
                // resulting exception is logged, and the language stays as it was.
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings["language"].Value = item.Item1;
                config.Save();
                LanguageHelper.Instance.SetLanguage(item.Item1);
                // Both menu toggles are unchecked so the language and main menus close after a
                // choice.
                btnLanguage.IsChecked = false;
                btnMenu.IsChecked = false;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, null);
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox's bound setting is applied under the "AutoModeFocusDistance" constraint
            // name.
            Camera.ChangeConstraints("AutoModeFocusDistance");
        }

        private void clearBox_Closed(object sender, EventArgs e)
        {
        }

        private void popNote_Opened(object sender, EventArgs e)
        {

        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The eraser height is the slider value divided by 2/3, so it is 1.5 times the width.
            // Example: 20 gives a 20×30 eraser.
            var ratio = 2.0 / 3.0;
            CanvasManager.EraserSize = new Size(e.NewValue, e.NewValue / ratio);
        }


        private void ToolsGrid_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            // Ends the touch gate read by Grid_PreviewTouchDown.
            isflag = false;
        }

        private void Slider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The eraser width is saved when the drag ends, not on every ValueChanged tick.
            if (DataContext is MainWindowViewModel mainWindow)
            {
                mainWindow.SaveAndUpdateEraserWidth();
            }
        }


        // 添加 TouchUp 事件处理
        private void Slider_TouchUp(object sender, TouchEventArgs e)
        {
            if (DataContext is MainWindowViewModel mainWindow)
            {
                mainWindow.SaveAndUpdateEraserWidth();
            }
        }

        //绑定快捷键

        private void RootWindows_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Chords are read from Keyboard.IsKeyDown, not e.Key, so a chord fires when its last
            // key goes down while the others are held. Example: hold Alt and A, then press S to
            // take a snapshot. Alt chords are checked before Ctrl, and Ctrl before Win. e.Handled
            // is never set, so keys also reach other handlers.
            var mainWindow = this.DataContext as MainWindowViewModel;
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                if (Keyboard.IsKeyDown(Key.A) && Keyboard.IsKeyDown(Key.S))
                {
                    mainWindow.ExecuteSnapshot.Execute(null);
                }
                else if (Keyboard.IsKeyDown(Key.A) && Keyboard.IsKeyDown(Key.D))
                {
                    mainWindow.ExecuteRotate.Execute(90);
                }
                else if (Keyboard.IsKeyDown(Key.A) && Keyboard.IsKeyDown(Key.U))
                {
                    mainWindow.ExecuteScale.Execute(0.05);
                }
                else if (Keyboard.IsKeyDown(Key.A) && Keyboard.IsKeyDown(Key.I))
                {
                    mainWindow.ExecuteScale.Execute(-0.05);
                }
                else if (Keyboard.IsKeyDown(Key.A) && Keyboard.IsKeyDown(Key.O))
                {
                    // Alt+A+O passes a scale delta of 0, unlike the ±0.05 steps of Alt+A+U and
                    // Alt+A+I.
                    mainWindow.ExecuteScale.Execute(0);
                }
                else if (Keyboard.IsKeyDown(Key.A) && Keyboard.IsKeyDown(Key.F))
                {
                    // IsChecked is a bool?, so negating it flips true and false, and a null state
                    // stays null.
                    cameralock.IsChecked = !cameralock.IsChecked;
                }
                else if (Keyboard.IsKeyDown(Key.A) && Keyboard.IsKeyDown(Key.H))
                {
                    BtnDiscern_Click(btnDiscern, null);
                }
            }
            else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (Keyboard.IsKeyDown(Key.S))
                {
                    mainWindow.SaveImage();
                }
            }
            else if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin))
            {
                if (Keyboard.IsKeyDown(Key.D))
                {
                    // Win+D goes through Min_Click, so the camera also gets BreakCamera(true)
                    // before the window minimizes.
                    Min_Click(null, null);
                }
            }
        }


        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel mainWindow)
            {
                // Delegates to the view model's ToMain.
                mainWindow.ToMain();
            }
        }
    }
}
