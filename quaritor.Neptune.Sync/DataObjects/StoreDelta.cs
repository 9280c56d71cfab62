/*
 * Extends the shared delta with the row id, table name, id key and modification time, and adds
 * setters that write one timestamp or one changed value by key.
 */
using Newtonsoft.Json;

namespace quaritor.Neptune.Sync.DataObjects
{
    public class StoreDelta : DeltaCommon, IStoreDelta
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("table_name")]
        public string TableName { get; set; }

        [JsonProperty("table_id_key")]
        public string TableIdKey { get; set; }

        [JsonProperty("modified_at")]
        public long ModifiedAt { get; set; }

        /// <summary>
        /// The indexer overwrites an existing key, so setting the same key twice keeps the last
        /// value instead of throwing.
        /// </summary>
        public void SetTimeStamp(string key, long unixTime)
        {
            UnixTimeStamps[key] = unixTime;
        }

        public void SetChange(string key, object value)
        {
            Updates[key] = value;
        }
    }
}
