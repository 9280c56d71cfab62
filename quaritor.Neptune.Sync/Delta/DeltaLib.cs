/*
 * Builds and merges per-record change sets for sync. CreateDelta makes an empty delta of the
 * configured store type. CreateMergedDelta seeds a new delta from one input and folds the other in
 * through UpdateSourceDelta, which settles each changed field by its timestamp.
 */
using System;
using System.Collections.Generic;
using quaritor.Neptune.Sync.DataObjects;

namespace quaritor.Neptune.Sync.Delta
{
    public static class DeltaLib
    {

        public static IStoreDelta CreateDelta(string tableName, string tableIdKey, string nid, long modifiedAtUnixTime)
        {
            // NeptuneSync.StoreDeltaType must have a public parameterless constructor and
            // implement IStoreDelta, or this line throws.
            var delta = (IStoreDelta)Activator.CreateInstance(NeptuneSync.StoreDeltaType);
            // For table "notes" and nid "42" the Id is "notes-42".
            delta.Id = $"{tableName}-{nid}";
            delta.TableName = tableName;
            delta.TableIdKey = tableIdKey;
            delta.NId = nid;
            delta.ModifiedAt = modifiedAtUnixTime;
            delta.Updates = new Dictionary<string, object>();
            delta.UnixTimeStamps = new TimestampsDelta();
            return delta;
        }

        public static IStoreDelta CreateMergedDelta(IStoreDelta source, IStoreDelta modified)
        {
            // Table, key name and nid come from source only, and the later of the two ModifiedAt
            // values is kept.
            var merged = CreateDelta(source.TableName, source.TableIdKey, source.NId, Math.Max(source.ModifiedAt, modified.ModifiedAt));

            merged.Updates = source.Updates;
            merged.UnixTimeStamps = source.UnixTimeStamps;

            UpdateSourceDelta(merged, modified);

            return merged;
        }

        /// <summary>
        /// Per-field last-writer-wins: a field already in source is replaced only when the incoming
        /// timestamp is strictly later (100 vs 150 replaces, 150 vs 150 keeps source), and fields
        /// new to source are always taken.
        /// </summary>
        public static void UpdateSourceDelta(IStoreDelta source, IStoreDelta updateWith)
        {
            // update the modifydate time
            source.ModifiedAt = Math.Max(source.ModifiedAt, updateWith.ModifiedAt);

            // iterate over the updates, 
            foreach (var kvp in updateWith.Updates)
            {
                // if the current delta has a change for the update prop
                if (source.Updates.ContainsKey(kvp.Key))
                {
                    // if the add/delete/update time is earlier than the incoming update, replace the prop value
                    if (source.UnixTimeStamps[kvp.Key] < updateWith.UnixTimeStamps[kvp.Key])
                    {
                        source.SetChange(kvp.Key, kvp.Value);
                        source.SetTimeStamp(kvp.Key, updateWith.UnixTimeStamps[kvp.Key]);
                    }
                }

                // otherwise, set the delta alone
                else
                {
                    source.SetChange(kvp.Key, kvp.Value);
                    source.SetTimeStamp(kvp.Key, updateWith.UnixTimeStamps[kvp.Key]);
                }
            }
        }
    }
}
