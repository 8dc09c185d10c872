/*
 * Starts the booth application. It picks a splash image by language and screen height and attaches
 * exception logging before it builds and shows the main window. It also seeds a default camera
 * rotation in the process INI file. On exit it reports the session's start, end and length, then
 * kills its own process. StartUpTime, set during startup, is the point the exit report measures
 * from.
 */
using Evdevex.Camera.Helper;
using Evdevex.Helper;
using Evdevex.Language;
using Evdevex.WenApi;
using ServiceStack.Text;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;


namespace Evdevex.Booth
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        #region
        public static void ShowSplashScreen()
        {
            double ratio = ScreenHelper.GetScalingRatio();
            ratio = ScreenHelper.GetScalingRatio();
            // PrimaryScreenHeight is in device-independent units, so it is scaled to physical
            // pixels; for example, 1080 at a ratio of 1.5 gives 1620, which selects the @2x image.
            double height = System.Windows.SystemParameters.PrimaryScreenHeight * ratio;
            SplashScreen splashScreen = null;
            if (AutoStart.GetLanguage() == (int)LanguageType.zh)
            {
                if (height > 1080)
                {
                    splashScreen = new SplashScreen("Resources/Images/am_launchpage@2x.png");
                }
                else
                {
                    splashScreen = new SplashScreen("Resources/Images/am_launchpage.png");
                }
            }
            else
            {
                if (height > 1080)
                {
                    splashScreen = new SplashScreen("Resources/Images/am_launchpage@2x_en.png");
                }
                else
                {
                    splashScreen = new SplashScreen("Resources/Images/am_launchpage_en.png");
                }
            }

            // Show(true, true) lets the splash close itself once the application has loaded, and
            // keeps it topmost until then.
            splashScreen?.Show(true, true);
        }
        #endregion

        DateTime StartUpTime;
        protected override void OnStartup(StartupEventArgs e)
        {
            // GlobalExceptionHandler subscribes first, so on each event its handlers run before
            // the ones attached below.
            GlobalExceptionHandler.Init(this);
            try
            {
                //初始化错误处理
                this.DispatcherUnhandledException += App_DispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                //初始化多语言
                LanguageHelper.Instance.Init();

                base.MainWindow = new MainWindow();
                base.MainWindow.Show();
                base.OnStartup(e);
                StartUpTime = DateTime.Now;

                // Makes legacy code-page encodings available, which .NET Core does not include by
                // default.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                PreviewCameraAngle();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                //主窗口未能显示时退出，不留下无窗口的进程
                if (base.MainWindow?.IsVisible != true)
                {
                    Environment.Exit(1);
                }
            }

        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogHelper.Error(e.Exception);
            // Marking the exception handled keeps the dispatcher running instead of ending the
            // application.
            e.Handled = true;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogHelper.Error(e.Exception);
            e.SetObserved();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; such values are not logged.
            if (e.ExceptionObject is Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            BWirelessHelper.Dispose();

            // Waits at most 5000 ms for the usage report, then kills the process whether or not
            // the report finished, so a slow server cannot hold up shutdown.
            Task.WaitAny(new[] { ReportUser() }, 5000);
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        #region Private
        private void PreviewCameraAngle()
        {
            var iniPath = INIManager.CurrentProcessIniPath();
            // Writes the default rotation of 270 for this device key only when the key is missing
            // or empty, so an existing INI value is kept.
            if (string.IsNullOrEmpty(INIManager.ReadIniData("Rotate", "vid_1bcf&pid_2289", string.Empty, iniPath)))
            {
                INIManager.WriteIniData("Rotate", "vid_1bcf&pid_2289", "270", iniPath);
            }
        }

        private Task ReportUser()
        {
            var endTime = DateTime.Now;
            // Whole minutes, truncated: a session of 1 minute 50 seconds reports 1.
            var minute = (int)(endTime - StartUpTime).TotalMinutes;
            var startStr = StartUpTime.ToString("yyyy-MM-dd HH:mm:ss");
            var endStr = endTime.ToString("yyyy-MM-dd HH:mm:ss");
            var brandApiClient = new BrandApiClient();
            // The insert task is returned unawaited so OnExit can bound it with a timeout.
            return brandApiClient.Insert(System.Windows.Application.ResourceAssembly.GetName().Version,
                3, "示例展台", startStr, endStr, minute.ToString(), "上报");
        }
        #endregion
    }
}
