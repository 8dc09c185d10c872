/*
 * Integer range of one setting: its lowest and highest value and the step between them.
 */
namespace Evdevex.Camera.Models
{
    public class Capability
    {
        public int Max { get; set; }
        public int Min { get; set; }
        public int Step { get; set; }
    }
}
