/*
 * Carries the same nid, timestamps and updates JSON keys as DeltaCommon, but with no initial
 * values, so keys absent from the input JSON leave those properties null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace quaritor.Neptune.Sync.DataObjects
{
    public class DeltaDTO : IDeltaCommon
    {
        [JsonProperty("nid")]

        [NeptuneId]
        public string NId { get; set; }

        [JsonProperty("timestamps")]
        public TimestampsDelta UnixTimeStamps { get; set; }

        [JsonProperty("updates")]
        public Dictionary<string, object> Updates { get; set; }

        public static DeltaDTO FromStoreDelta(IStoreDelta delta)
        {
            // Copies through a JSON round trip: only the three mapped keys land in the result, and
            // other keys such as id are dropped under Json.NET's default handling. Update values
            // come back as JSON-derived types, not as the original objects.
            return JsonConvert.DeserializeObject<DeltaDTO>(JsonConvert.SerializeObject(delta));
        }
    }
}
