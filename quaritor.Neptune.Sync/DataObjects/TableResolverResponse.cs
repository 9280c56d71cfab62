/*
 * JSON reply from a table resolver, typed by the delta class it returns.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace quaritor.Neptune.Sync.DataObjects
{
    public class TableResolverResponse<TStoreDelta>
    {
        /// <summary>
        /// Success ignores Code and depends only on Messages. An empty list means success, while
        /// any message, or a null list (for example from "messages": null in the JSON), means
        /// failure.
        /// </summary>
        public bool Success => Messages != null && !Messages.Any();

        [JsonProperty("errorCode")]
        public int Code { get; set; }

        [JsonProperty("deltas")]
        public List<TStoreDelta> Deltas { get; set; }

        [JsonProperty("returnDeltaCount")]
        public int ReturnDeltaCount { get; set; }

        [JsonProperty("processedIds")]
        public string[] ProcessedIds { get; set; }

        [JsonProperty("messages")]
        public List<string> Messages { get; set; } =
                new List<string>();

    }
}
