/*
 * Wraps a list of Advanced settings under the JSON key "advanced" for Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Evdevex.Camera.Models
{
    public class Constraints
    {
        [JsonProperty("advanced")]
        public List<Advanced> Advanced { get; set; }
    }
}
