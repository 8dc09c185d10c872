// Plain stand-in for the "BH-" wireless booth camera, a device that cannot be had here. It offers the
// camera's resolutions and, once started, delivers plain mid-grey BGR24 frames of the chosen size twice a
// second, so that BWirelessHelper and the preview can run without the device.
namespace Evdevex.BWireless
{
    public class BWirelessCamera : IDisposable
    {
        public static readonly (int Width, int Height)[] Resolutions = { (1920, 1080), (1280, 720), (640, 480) };

        private readonly Timer timer;
        private int width;
        private int height;

        /// <summary>
        /// 帧到达：宽、高、BGR24 数据
        /// </summary>
        public event Action<int, int, byte[]> FrameArrived;

        public BWirelessCamera()
        {
            timer = new Timer(_ => SendFrame());
        }

        public void Start(int width, int height)
        {
            this.width = width;
            this.height = height;
            timer.Change(0, 500);
        }

        private void SendFrame()
        {
            int w = width, h = height;
            var data = new byte[w * h * 3];
            Array.Fill(data, (byte)128);
            FrameArrived?.Invoke(w, h, data);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
