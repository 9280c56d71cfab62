/*
 * Shared delta shape serialized under the JSON keys nid, timestamps and updates; the timestamp and
 * update maps start empty, so code can add entries without creating them first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace quaritor.Neptune.Sync.DataObjects
{
    public class DeltaCommon : IDeltaCommon
    {
        [JsonProperty("nid")]

        [NeptuneId]
        public String NId { get; set; }

        [JsonProperty("timestamps")]
        public TimestampsDelta UnixTimeStamps { get; set; } =
               new TimestampsDelta();

        [JsonProperty("updates")]
        public Dictionary<String, object> Updates { get; set; } =
                  new Dictionary<string, object>();
    }
}
