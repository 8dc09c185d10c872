using System.Runtime.InteropServices;
using System.Text;
using Evdevex.Helper;

namespace Evdevex.Core
{
    /// <summary>
    /// 各帮助类共用的 Win32 声明
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Message that delivers a COPYDATASTRUCT to another process's window.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;
        /// <summary>
        /// GetDeviceCaps index for vertical pixels per logical inch. ScreenHelper divides it by 96.
        /// </summary>
        public const int LOGPIXELSY = 90;
        public const int SM_CXSCREEN = 0;
        public const int SM_CYSCREEN = 1;

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindowEx(IntPtr parentWindow, IntPtr previousChildWindow, string windowClass, string windowTitle);

        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// Unicode, so the StringBuilder receives UTF-16 text. maxCount is in characters.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int index);

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int index);
    }
}
