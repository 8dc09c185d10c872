using System.IO;

namespace Evdevex.Helper
{
    /// <summary>
    /// 日志：按行追加到 %AppData%\Evdevex\EvdevexBooth\evdevexBooth.log
    /// </summary>
    public static class LogHelper
    {
        private static readonly object locker = new object();
        /// <summary>
        /// Computed once, from the folder that holds the INI file.
        /// </summary>
        private static readonly string logPath = Path.Combine(Path.GetDirectoryName(INIManager.CurrentProcessIniPath()), "evdevexBooth.log");

        public static void Write(string message)
        {
            lock (locker)
            {
                // The folder is created on every write, in case it was removed while the program
                // runs.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }

        public static void Write(Exception ex)
        {
            Write(ex.ToString());
        }

        /// <summary>
        /// Extension form. When a message is given, it goes on its own line before the exception
        /// text.
        /// </summary>
        public static void Error(this Exception ex, string message = null)
        {
            Write(string.IsNullOrEmpty(message) ? ex.ToString() : message + Environment.NewLine + ex);
        }
    }
}
