/*
 * Per-contact ink state: device id, latest applied timestamp and points, and the stroke being
 * built.
 */
using System.Windows.Input;

namespace Evdevex.Controls;

public class StylusModel
{
    public int StylusDeviceId { get; set; }
    public int Timestamp { get; set; }
    public StylusPointCollection StylusPointCollection { get; set; }
    public CurveStroke CurveStroke { get; set; }
}
