using Evdevex.BWireless;
using Evdevex.Camera.Models;
using Evdevex.Helper;
using Newtonsoft.Json;

namespace Evdevex.Camera.Helper
{
    /// <summary>
    /// BH- 无线摄像头：分辨率与画面以 WM_COPYDATA 消息（wirelessresolution…、wirelessdata…）发给主窗口
    /// </summary>
    public static class BWirelessHelper
    {
        private static readonly object locker = new object();
        private static BWirelessCamera camera;
        private static List<nint> windows;
        private static int targetWidth;
        private static int targetHeight;

        /// <summary>
        /// 切换分辨率后、新尺寸的画面到达前为 true
        /// </summary>
        public static bool IsChanging { get; private set; }

        /// <summary>
        /// Each call replaces the target window list with this single handle. The resolution list
        /// is sent only when the camera is first created, so after Dispose the next call sends it
        /// again.
        /// </summary>
        public static void OpenWirelessPreview(int hwnd, int width, int height, bool isChange)
        {
            lock (locker)
            {
                windows = new List<nint> { hwnd };
                targetWidth = width;
                targetHeight = height;
                IsChanging = isChange;
                if (camera == null)
                {
                    camera = new BWirelessCamera();
                    camera.FrameArrived += OnFrameArrived;
                    var resolutions = BWirelessCamera.Resolutions.Select(x => new Resolution(x.Width, x.Height));
                    MessageHelper.SendMessage("wirelessresolution" + JsonConvert.SerializeObject(resolutions), windows);
                }
                camera.Start(width, height);
            }
        }

        /// <summary>
        /// While a size change is pending, frames of the old size are dropped, and the first frame
        /// at the target size clears the flag. The window list is taken under the lock and the
        /// message is sent outside it, so a slow receiver does not block OpenWirelessPreview.
        /// </summary>
        private static void OnFrameArrived(int width, int height, byte[] data)
        {
            List<nint> target;
            lock (locker)
            {
                if (IsChanging && (width != targetWidth || height != targetHeight))
                {
                    return;
                }
                IsChanging = false;
                target = windows;
            }
            MessageHelper.SendMessage("wirelessdata" + JsonConvert.SerializeObject(new WirelessFrame { Width = width, Height = height, Data = data }), target);
        }

        public static void Dispose()
        {
            lock (locker)
            {
                camera?.Dispose();
                camera = null;
                IsChanging = false;
            }
        }
    }
}
