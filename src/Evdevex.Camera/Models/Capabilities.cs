/*
 * Groups, for the device given by DeviceId, an integer range for each adjustable setting and for
 * frame width and height; any Capability left unset stays null.
 */
namespace Evdevex.Camera.Models
{
    public class Capabilities
    {
        public string DeviceId { get; set; }
        public Capability Brightness { get; set; }
        public Capability Contrast { get; set; }
        public Capability Saturation { get; set; }
        public Capability Sharpness { get; set; }
        public Capability FocusDistance { get; set; }
        public Capability ColorTemperature { get; set; }
        public Capability Width { get; set; }
        public Capability Height { get; set; }
    }
}
