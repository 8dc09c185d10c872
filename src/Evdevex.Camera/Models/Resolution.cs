/*
 * Describes one capture format by width, height and frame rate, with a Desc label for display.
 */
using System.Windows;

namespace Evdevex.Camera.Models
{
    public class Resolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int FPS { get; set; }

        /// <summary>
        /// Desc is computed on each read. It prefers a non-empty FormatsName; otherwise 1280 by 720
        /// gives "1280x720".
        /// </summary>
        public string Desc
        {
            get
            {
                if (!string.IsNullOrEmpty(FormatsName))
                {
                    return FormatsName;
                }
                return $"{Width}x{Height}";
            }
        }

        public string SubType { get; set; }

        public string FormatsName { get; set; }

        /// <summary>
        /// Only width and height are set; FPS starts at 0, and SubType and FormatsName at null.
        /// </summary>
        public Resolution(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }
}
