using static Evdevex.Core.NativeMethods;

namespace Evdevex.Helper
{
    /// <summary>
    /// 屏幕缩放比例（DPI / 96）
    /// </summary>
    public static class ScreenHelper
    {
        public static double GetScalingRatio()
        {
            // Screen DC. It is released in finally even if GetDeviceCaps throws.
            var hdc = GetDC(IntPtr.Zero);
            try
            {
                // 96 DPI is 100% scaling, so 144 gives 1.5.
                return GetDeviceCaps(hdc, LOGPIXELSY) / 96.0;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }
    }
}
