namespace Evdevex.Core
{
    /// <summary>
    /// 全局状态
    /// </summary>
    public class StaticApp
    {
        private static readonly string[] LowEndCpus = { "Celeron", "Pentium", "Atom" };

        /// <summary>
        /// Single shared instance, created when the class is first used.
        /// </summary>
        public static StaticApp Instance { get; } = new StaticApp();

        /// <summary>
        /// 暂停处理摄像头画面（识别文字时）
        /// </summary>
        public bool IsBreaker { get; set; }

        public string CpuName { get; set; }

        /// <summary>
        /// 低端 CPU（赛扬、奔腾、凌动）返回 true：文字识别用窗口内控件并暂停画面，白板启动多等一会
        /// </summary>
        public bool CheckCpu()
        {
            // False while CpuName is unset. Otherwise it does a case-insensitive substring match
            // against each entry of LowEndCpus.
            return CpuName != null && LowEndCpus.Any(x => CpuName.Contains(x, StringComparison.OrdinalIgnoreCase));
        }
    }
}
