/*
 * Turns edited objects into store deltas. Each updated item is diffed against its original,
 * matched by NeptuneId, and a delta is built from the changed sync paths. The delta is then
 * matched to pending deltas by Id and folded into them. After merging, each item's timestamps and
 * its delta's timestamps are replaced by one merged map, and type-level SyncIgnore names are
 * cached in TypeOpCache on first use.
 */
using Newtonsoft.Json;
using quaritor.Neptune.Sync.DataObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;


namespace quaritor.Neptune.Sync.Delta
{
    public static class DeltaProcessUtils
    {
        /// <summary>
        /// Changes to only these keys do not earn an item a delta. Matching is on the whole key, so
        /// nested paths such as child.modified_at still count.
        /// </summary>
        static readonly string[] IgnoredFields = new[]{ "modified_at","created_at","ModifiedAt","CreatedAt" };
        public static List<IStoreDelta> ProcessItems<T>(List<T> updatedItems,
            List<T> originalItems,
            List<IStoreDelta> existingDeltas)
        {
            return ProcessItems(typeof(T),
                updatedItems.Cast<object>().ToList(),
                originalItems.Cast<object>().ToList(),
                existingDeltas);
        }


       /// <summary>
       /// An empty diff result returns before merging, so existingDeltas is left untouched and no
       /// item timestamps change.
       /// </summary>
       public static List<IStoreDelta> ProcessItems(Type subjectType,
           List<object> updatedItems,
           List<object> originalItems,
           List<IStoreDelta> existingDeltas)
        {
            var updateDeltas = CreateDeltaList(subjectType, updatedItems, originalItems);

            if (updateDeltas.Count <= 0) return updateDeltas;

            updateDeltas = MergeDeltas(existingDeltas, updateDeltas);

            // Every updated item is assumed to be an ISyncableObject; an unchanged item has no
            // delta and keeps its timestamps.
            updatedItems.ForEach(toUpdate =>
            {
                var syncable = toUpdate as ISyncableObject;
                var delta = updateDeltas.FirstOrDefault(x => NeptuneId.Value(x) == NeptuneId.Value(syncable));
                if (delta == null) return;

                // Merge keeps the larger timestamp per key, so a field's time never moves
                // backwards on the object. The same merged instance is assigned to both the object
                // and the delta, so a later change to one is seen by the other.
                var mergedTs = TimestampsDelta.Merge(syncable.UnixTimeStamps, delta.UnixTimeStamps);

                syncable.UnixTimeStamps = mergedTs;

                delta.UnixTimeStamps = mergedTs;
            });

            return updateDeltas;
        }


        /// <summary>
        /// Items with no match in originalItems are diffed against a newly created empty instance
        /// and are marked with DELETED_AT set to -1 in both maps.
        /// </summary>
        static List<IStoreDelta> CreateDeltaList(Type subjectType, List<object> items, List<object> originalItems)
        {
            List<IStoreDelta> updateDeltas = new List<IStoreDelta>();

            var currObjects = items.OrderBy(x => NeptuneId.Value(x)).ToList();
            var originalObjects = originalItems.OrderBy(x => NeptuneId.Value(x)).ToList();

            var syncClassName = SyncClass.GetSyncClassName(subjectType);
            var syncIdName = SyncId.GetSyncIdName(subjectType);

            foreach (var currObject in currObjects)
            {
                var nObject = (ISyncableObject)currObject;

                var originalObject = originalObjects.FirstOrDefault(x => NeptuneId.Value(x) == NeptuneId.Value(nObject));

                nObject.Jsonify(false);

                var updates = ObjectDiffer.GetDifferences(originalObject, currObject);

                updates = RemoveIgnoredFields(updates, GetSyncIgnoreNames(subjectType));

                // Every changed field gets the item's ModifiedAt as its timestamp, not a time of
                // its own.
                var modifiedAt = nObject.ModifiedAt;

                var delta = DeltaLib.CreateDelta(syncClassName, syncIdName, NeptuneId.Value(nObject), modifiedAt);

                if (originalItems.FirstOrDefault(x => NeptuneId.Value(x) == NeptuneId.Value(nObject)) == null)
                {
                    delta.UnixTimeStamps[SyncDTOFields.DELETED_AT] = -1;
                    delta.Updates[SyncDTOFields.DELETED_AT] = -1L;
                }

                foreach (var update in updates)
                {
                    delta.Updates[update.Key] = update.Value;
                    delta.UnixTimeStamps[update.Key] = modifiedAt;
                }

                // The check uses the filtered diff, not delta.Updates, so the DELETED_AT entry
                // added above does not by itself keep a new item's delta.
                var storeableFields = updates.Keys.Except(IgnoredFields).ToList();
                if (storeableFields.Any())
                {
                    updateDeltas.Add(delta);
                }

            }

            return updateDeltas;
        }

        /// <summary>
        /// On a type's first call, collects every public or non-public instance member marked with
        /// SyncIgnoreAttribute and caches both the members and their CLR names; later calls only
        /// read the name cache.
        /// </summary>
        static HashSet<string> GetSyncIgnoreNames(Type subjectType)
        {
            if (!TypeOpCache.SyncIgnoreMembers.TryGetValue(subjectType, out var members))
            {
                members = new HashSet<MemberInfo>(subjectType.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(x => x.GetCustomAttribute<SyncIgnoreAttribute>() != null).ToList());
                TypeOpCache.SyncIgnoreMembers.Add(subjectType, members);

                TypeOpCache.SyncIgnoreNames.Add(subjectType, new HashSet<string>(members.Select(x => x.Name).ToList()));
            }

            return TypeOpCache.SyncIgnoreNames[subjectType];
        }

       /// <summary>
       /// Builds a new dictionary instead of removing entries in place; keys are compared to the
       /// member names exactly.
       /// </summary>
       static Dictionary<string, object> RemoveIgnoredFields(Dictionary<string, object> updates, HashSet<string> ignoredFields)
        {
            var returnUpdates = new Dictionary<string, object>();

            foreach (var update in updates)
            {
                if(ignoredFields.Contains(update.Key)) continue;

                returnUpdates[update.Key] = update.Value;
            }

            return returnUpdates;
        }

        /// <summary>
        /// The output keeps the order of newDeltas; a delta with no existing delta of the same Id
        /// is returned as is.
        /// </summary>
        static List<IStoreDelta> MergeDeltas(List<IStoreDelta> existingDeltas,List<IStoreDelta> newDeltas)
        {
            var returnDeltas = new List<IStoreDelta>();

            foreach (var updateDelta in newDeltas)
            {
                var existingDelta = existingDeltas.FirstOrDefault(x => x.Id == updateDelta.Id);
                var merged = MergeDelta(updateDelta, existingDelta);

                returnDeltas.Add(merged);
            }

            return returnDeltas;
        }

        static IStoreDelta MergeDelta(IStoreDelta delta, IStoreDelta existingDelta)
        {
            if(existingDelta == null) return delta;
            if(delta ==  null) return existingDelta;

            // The existing delta is updated in place and returned, so the object already held in
            // existingDeltas is the one that appears in the result.
            DeltaLib.UpdateSourceDelta(existingDelta, delta);

            return existingDelta;
        }
    }
}
