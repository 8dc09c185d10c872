/*
 * Logs unhandled exceptions from the UI dispatcher, the AppDomain and unobserved tasks, plus
 * critical first-chance exceptions, each wrapped with a tag naming its source. Init must run once
 * at startup to attach these handlers, and it also limits data-binding trace output to errors. The
 * repeat map and its cleanup share a two-minute window tracked by _lastClean.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Evdevex.Helper;

namespace Evdevex.Booth
{
    using System.Runtime.ExceptionServices;
    /// <summary>
    /// 全局异常处理器，收集应用程序中的未处理异常
    /// </summary>
    public static class GlobalExceptionHandler
    {
        // 记录异常的重复次数
        private static readonly ConcurrentDictionary<string, int> _repeatLimiter = new();
        /// <summary>
        /// Minimum time between two cleanups of the repeat map.
        /// </summary>
        private static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(2);
        private static DateTime _lastClean = DateTime.UtcNow;

        /// <summary>
        /// 在 Application.OnStartup 开始时调用
        /// </summary>
        public static void Init(Application app)
        {
            if (app == null) return;
            // UI 线程的未处理异常
            app.DispatcherUnhandledException += OnDispatcherUnhandledException;
            // 非 UI 线程的未处理异常
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // 第一次发生的异常
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;
            //未观察的 Task 异常
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            //数据绑定错误只输出 Error 级别
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogException(e.Exception, "DispatcherUnhandledException");
            //标记为已处理，避免程序退出
            e.Handled = true;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                LogException(ex, "AppDomainUnhandled");
            }
        }

        private static void OnFirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            //只记录严重异常
            if (e.Exception is OutOfMemoryException or StackOverflowException)
            {
                LogException(e.Exception, "FirstChance(Critical)");
            }
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogException(e.Exception, "UnobservedTask");
            e.SetObserved();
        }

        private static void LogException(Exception? ex, string source)
        {
            if (ex == null) return;
            try
            {
                // Keeps the original as the inner exception so its stack trace survives, and
                // prefixes the source tag and type name, e.g. "[UnobservedTask]
                // AggregateException: ...".
                LogHelper.Error(new Exception($"[{source}] {ex.GetType().Name}: {ex.Message}", ex));
            }
            catch
            {
                // 记录异常本身不能再抛（保持静默），避免死锁/崩溃。
            }
        }

        /// <summary>
        /// Returns unless two minutes have passed since the last cleanup; otherwise restarts the
        /// window and removes every key whose count is above zero.
        /// </summary>
        private static void CleanupRepeatMap()
        {
            var now = DateTime.UtcNow;
            if (now - _lastClean < RepeatWindow) return;
            // 重置窗口
            _lastClean = now;
            foreach (var key in _repeatLimiter.Keys.ToList())
            {
                // TryGetValue allows for keys removed by another thread after the ToList snapshot
                // was taken.
                if (_repeatLimiter.TryGetValue(key, out var count) && count > 0)
                {
                    _repeatLimiter.TryRemove(key, out _);
                }
            }
        }
    }
}
