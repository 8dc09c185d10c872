using System.Runtime.InteropServices;
using System.Text;
using static Evdevex.Core.NativeMethods;

namespace Evdevex.Helper
{
    /// <summary>
    /// 查找其他程序的窗口，并以 WM_COPYDATA 发送文本（如文件路径）
    /// </summary>
    public static class MessageHelper
    {
        public static List<nint> GetProcessWindows(IEnumerable<int> processIds, string windowTitle = null)
        {
            // Materialised once, so a lazy sequence is not re-enumerated for every window.
            var ids = processIds.ToList();
            var windows = new List<nint>();
            var handle = IntPtr.Zero;
            // A zero parent enumerates top-level windows. Passing the previous handle continues
            // from it until zero comes back.
            while ((handle = FindWindowEx(IntPtr.Zero, handle, null, null)) != IntPtr.Zero)
            {
                GetWindowThreadProcessId(handle, out int processId);
                if (!ids.Contains(processId) || !IsWindowVisible(handle))
                {
                    continue;
                }
                // Titles longer than 255 characters are cut off, so they never equal a longer
                // windowTitle.
                var title = new StringBuilder(256);
                GetWindowText(handle, title, title.Capacity);
                // A null windowTitle accepts every visible window of the given processes.
                if (windowTitle == null || title.ToString() == windowTitle)
                {
                    windows.Add(handle);
                }
            }
            return windows;
        }

        public static bool SetForegroundWindow(nint hWnd)
        {
            return Win32Helper.ActiveWindow(hWnd);
        }

        public static void SendMessage(string text, List<nint> windows)
        {
            var ansi = Marshal.StringToHGlobalAnsi(text);
            int length = 0;
            // Counts the bytes of the ANSI form, e.g. "abc" gives 3. cbData adds 1 for the
            // terminating zero.
            while (Marshal.ReadByte(ansi, length) != 0)
            {
                length++;
            }
            Marshal.FreeHGlobal(ansi);
            var data = new COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = length + 1, lpData = text };
            foreach (var window in windows)
            {
                // Sent synchronously to each window in turn. Return values are ignored.
                Core.NativeMethods.SendMessage(window, WM_COPYDATA, IntPtr.Zero, ref data);
            }
        }
    }
}
