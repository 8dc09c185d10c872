/*
 * Wraps user32, kernel32, ntdll and Shell COM calls for window handling. GetProcessWindow walks
 * the top-level windows until it finds a visible one owned by a given process id. MinimizeAll asks
 * the shell through late-bound COM. ActiveWindow brings a window to the front: it briefly attaches
 * this thread's input to the foreground window's thread and then switches. Memcpy binds straight
 * to the cdecl memcpy exported by ntdll and copies length bytes from source to dest.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Evdevex.Helper
{
    public class Win32Helper
    {
        [DllImport("User32.dll")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        [DllImport("user32")]
        private static extern IntPtr GetWindowThreadProcessId(IntPtr window, out int process);

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindowEx(IntPtr parentWindow, IntPtr previousChildWindow, string windowClass, string windowTitle);

        [DllImport("User32")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("ntdll.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Memcpy(IntPtr dest, IntPtr source, int length);

        public static IntPtr GetProcessWindow(int id)
        {
            var handle = IntPtr.Zero;
            do
            {
                // A null parent makes FindWindowEx enumerate top-level windows, each call
                // continuing after the previous handle. It starts from the first window when
                // handle is IntPtr.Zero and returns Zero at the end.
                handle = FindWindowEx(IntPtr.Zero, handle, null, null);
                GetWindowThreadProcessId(handle, out var processID);
                // The first visible window in enumeration order wins, and hidden windows of the
                // same process are skipped.
                if (id == processID && IsWindowVisible(handle))
                {
                    return handle;
                }
            }
            while (handle != IntPtr.Zero);
            return IntPtr.Zero;
        }

        public static void MinimizeAll()
        {
            // Uses a ProgID lookup and reflection invoke, so no COM interop assembly is needed.
            var type = Type.GetTypeFromProgID("Shell.Application");
            var obj = Activator.CreateInstance(type);
            type.InvokeMember("MinimizeAll", BindingFlags.InvokeMethod, null, obj, null);
        }

        #region ActiveWindow
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(IntPtr idAttach, IntPtr idAttachTo, bool fAttach);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThreadId();

        /// <summary>
        /// https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-setforegroundwindow
        /// http://stackoverflow.com/questions/13971253/setforegroundwindow-not-working-consistently
        /// http://stackoverflow.com/questions/12840158/c-sharp-setforegroundwindow-for-window-in-another-process
        /// http://stackoverflow.com/questions/18289197/how-to-bring-another-process-to-the-foreground-c-sharp
        /// </summary>
        public static bool ActiveWindow(IntPtr hWnd)
        {
            var foregroundWindow = GetForegroundWindow();
            if (foregroundWindow != hWnd)
            {
                SwitchToThisWindow(foregroundWindow, false);
                // This overload passes a null pointer for the process id and keeps only the
                // returned thread id.
                IntPtr remoteThreadId = GetWindowThreadProcessId(foregroundWindow, IntPtr.Zero);
                IntPtr currentThreadId = GetCurrentThreadId();
                // Sharing input state with the foreground window's thread lets this thread change
                // the foreground window.
                AttachThreadInput(currentThreadId, remoteThreadId, true);
                SwitchToThisWindow(hWnd, true);
                // Detaching right after the switch keeps the two threads' input queues from
                // staying joined.
                AttachThreadInput(currentThreadId, remoteThreadId, false);
                // True only means a switch was attempted because hWnd was not in front. False
                // means it already was, and success is not checked.
                return true;
            }
            return false;
        }
        #endregion
    }
}
