/*
 * Entry point that enforces a single running instance before starting the WPF app. When the first
 * argument is the fixed token, it kills every other process named Evdevex.Booth and then starts
 * normally. Otherwise it launches Evdevex.Booth.Hid.exe from its own folder if no such process
 * runs, then gives focus to the first Evdevex.Booth process that has a window and exits without
 * starting the app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evdevex.Helper;

namespace Evdevex.Booth
{
    internal class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args != null && args.Length > 0 && args[0] == "8D6C387F-67B5-471B-BD5B-54F962DC6FE9")//重启一下主程序
            {
                var ps = Process.GetProcessesByName("Evdevex.Booth");
                // A length above one means another copy exists besides this one, and the Id check
                // spares the current process.
                if (ps != null && ps.Length > 1)
                {
                    foreach (var p in ps.ToArray())
                    {
                        if (p.Id != Environment.ProcessId)
                        {
                            p.Kill();
                        }
                    }
                }
            }
            else
            {
                var wh = Process.GetProcessesByName("Evdevex.Booth.Hid");
                if (wh == null || wh.Length == 0)
                {
                    var exe = Process.GetCurrentProcess().MainModule.FileName;
                    exe = Path.Combine(Path.GetDirectoryName(exe), "Evdevex.Booth.Hid.exe");
                    if (File.Exists(exe))
                        Process.Start(exe);
                }

                // This list includes the current process too, but only a process whose window
                // handle comes from MainWindowHandle or the helper lookup is activated; processes
                // with neither are skipped.
                var pss = Process.GetProcessesByName("Evdevex.Booth");
                if (pss != null && pss.Length > 0)
                {
                    foreach (var p in pss)
                    {
                        var wd = p.MainWindowHandle;
                        if (wd == 0 || wd == IntPtr.Zero)
                        {
                            wd = Win32Helper.GetProcessWindow(p.Id);
                            if (wd == 0 || wd == IntPtr.Zero)
                                continue;
                        }
                        Win32Helper.SwitchToThisWindow(wd, true);
                        return;
                    }
                }
            }

            App.ShowSplashScreen();
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
