namespace Evdevex.Camera.Models
{
    /// <summary>
    /// 无线摄像头的一帧（BGR24）
    /// </summary>
    public class WirelessFrame
    {
        /// <summary>
        /// At BGR24, a tightly packed 640×480 frame occupies 640×480×3 = 921600 bytes.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        public byte[] Data { get; set; }
    }
}
