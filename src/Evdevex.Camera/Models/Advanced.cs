/*
 * Holds optional camera image settings in the JSON shape used by Constraints; each numeric field
 * is nullable, so a value absent from the JSON deserializes to null rather than zero.
 */
using Newtonsoft.Json;

namespace Evdevex.Camera.Models
{
    public class Advanced
    {
        /// <summary>
        /// Contrast maps to the JSON key spelled "constrast", so JSON read or written here must use
        /// that exact spelling.
        /// </summary>
        [JsonProperty("constrast")]
        public int? Contrast { get; set; }
        [JsonProperty("saturation")]
        public int? Saturation { get; set; }
        [JsonProperty("brightness")]
        public int? Brightness { get; set; }
        /// <summary>
        /// 清晰度
        /// </summary>
        [JsonProperty("sharpness")]
        public int? Sharpness { get; set; }
        [JsonProperty("focusMode")]
        public string FocusMode { get; set; }
        [JsonProperty("focusDistance")]
        public int? FocusDistance { get; set; }
        [JsonProperty("colorTemperature")]
        public int? ColorTemperature { get; set; }
    }
}
