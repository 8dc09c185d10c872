/*
 * Scales layout to the primary screen, taking 1080 pixels high as 1.0.
 */
using System.Windows;

namespace Evdevex.Booth.Tools
{
    public class ScreenTool
    {
        /// <summary>
        /// A primary screen 2160 pixels high gives 2.0, and one 720 pixels high gives about 0.67.
        /// </summary>
        public static double ScreenVisualRatio { get; set; } = SystemParameters.PrimaryScreenHeight / 1080;

        public ScreenTool()
        {
        }
    }
}
