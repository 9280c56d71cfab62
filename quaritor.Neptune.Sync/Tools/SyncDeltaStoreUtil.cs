/*
 * Builds, stores and reads change-tracking delta records for synced objects in an INeptuneStore,
 * with TStoreDelta as the stored delta type. A delta's key is the subject's sync class name, a
 * hyphen and the object's id, which ties each object to one delta key. Creating deltas loads the
 * stored originals and existing deltas and passes them with the incoming items to
 * DeltaProcessUtils. Deleting writes deletion deltas before removing the objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Delta;
using quaritor.Neptune.Sync.Utility;

namespace quaritor.Neptune.Sync.Tools
{
    public static class SyncDeltaStoreUtil<TStoreDelta>
    {
        public static Task<List<IStoreDelta>> CreateDeltaFromOriginalStoreItemAsync<TSubject>(INeptuneStore store, List<TSubject> items)
        {
            // Boxes the typed list into a List<object> and forwards to the non-generic overload
            // with typeof(TSubject).
            return CreateDeltaFromOriginalStoreItemAsync(store, typeof(TSubject), items.Cast<object>().ToList());
        }

        public static async Task<List<IStoreDelta>> CreateDeltaFromOriginalStoreItemAsync(INeptuneStore store, System.Type subjectType, List<object> items)
        {

            List<string> ids = items.Select(x => NeptuneId.Value(x)).ToList();
            // Example: sync class name Note and id 42 give the delta key Note-42.
            // GetLocalStoredDeltas builds its keys the same way.
            List<string> deltaIds = ids.Select(x => SyncClass.GetSyncClassName(subjectType)+"-"+x).ToList();
            List<object> originalItems = (await store.GetAsync(subjectType, ids)).Items;
            var results = (await store.GetAsync(typeof(TStoreDelta), deltaIds)).Items;

            // ProcessItems receives the incoming items, the stored versions and the existing
            // deltas, in that order.
            return DeltaProcessUtils.ProcessItems(subjectType, items, originalItems, results.Cast<IStoreDelta>().ToList());
        }

        public static async Task CommitDeltasAsync(INeptuneStore store, List<IStoreDelta> deltas)
        {
            // Items are boxed to object because the store's commit takes an untyped list selected
            // by typeof(TStoreDelta).
            await store.CommitAsync(typeof(TStoreDelta), deltas.Cast<object>().ToList());
        }

        public static List<IStoreDelta> CreateDeltaItems(System.Type subjectType, List<object> originalItems, List<IStoreDelta> existingDeltas, List<object> updatedItems)
        {
            // Reorders the arguments for ProcessItems, which takes the updated items before the
            // originals. No store access happens here.
            return DeltaProcessUtils.ProcessItems(subjectType, updatedItems, originalItems, existingDeltas);
        }

        public static async Task DeleteAsync<TSubject>(INeptuneStore store, List<string> ids, long utcModifiedTime)
        {
            await DeleteAsync(store, typeof(TSubject), ids, utcModifiedTime);
        }

        public static async Task DeleteAsync(INeptuneStore store, System.Type subjectType, List<string> ids, long utcModifiedTime)
        {
            string tableName = SyncClass.GetSyncClassName(subjectType);
            string syncIdField = SyncId.GetSyncIdName(subjectType);

            var deleteDeltas = new List<IStoreDelta>();
            foreach (var id in ids)
            {
                // Each id gets a new delta instead of one merged with a stored delta. Both
                // timestamp fields, in Updates and in UnixTimeStamps, are set to the same deletion
                // time.
                var delta = DeltaLib.CreateDelta(tableName, syncIdField, id, utcModifiedTime );
                delta.Updates[ SyncDTOFields.DELETED_AT ] = utcModifiedTime;
                delta.Updates[ SyncDTOFields.MODIFIED_AT ] = utcModifiedTime;
                delta.UnixTimeStamps[ SyncDTOFields.DELETED_AT ] = utcModifiedTime;
                delta.UnixTimeStamps[ SyncDTOFields.MODIFIED_AT ] = utcModifiedTime;

                deleteDeltas.Add(delta);
            }

            // Deltas are committed before the objects are deleted. If the commit throws, the
            // objects stay in place. If the delete throws, the deletion is already recorded as
            // deltas.
            await store.CommitAsync(typeof(TStoreDelta), deleteDeltas.Cast<object>().ToList());
            await store.DeleteAsync(subjectType, ids);
        }

        public static async Task<List<IStoreDelta>> GetLocalStoredDeltas(INeptuneStore store, System.Type subjectType, List<string> localChangedIds)
        {
            // Uses the same key scheme as CreateDeltaFromOriginalStoreItemAsync: class name,
            // hyphen, object id.
            List<string> ids = localChangedIds.Select(x => SyncClass.GetSyncClassName(subjectType)+"-"+x).ToList();

            var storedDeltasResponse = await store.GetAsync(typeof(TStoreDelta), ids);
            return storedDeltasResponse.Items.Cast<IStoreDelta>().ToList();
        }

        public static async Task<List<ISyncableObject>> GetLocalSyncableObjects(INeptuneStore store, System.Type subjectType, List<string> localChangedIds)
        {
            // Items are cast to ISyncableObject, so a subject type that does not implement it
            // throws InvalidCastException when the list is built.
            var storedDeltasResponse = await store.GetAsync(subjectType, localChangedIds);
            return storedDeltasResponse.Items.Cast<ISyncableObject>().ToList();
        }

        public static async Task<List<string>> GetLocalDeltaIds(INeptuneStore store, System.Type subjectType)
        {
            // Selects the deltas whose table_name column equals the subject's sync class name and
            // returns their ids through GetNIds.
            return await store.GetNIds<TStoreDelta>(new WhereClauses(
                $"table_name = '{SyncClass.GetSyncClassName(subjectType)}'"));
        }

        public static async Task<List<string>> GetLocalDeltaObjectIds(INeptuneStore store, System.Type subjectType)
        {
            // Loads the full delta records under the same table_name clause, then projects the NId
            // of each one.
            var deltas = await store.GetAsync(typeof(TStoreDelta), null, new WhereClauses(
                $"table_name = '{SyncClass.GetSyncClassName(subjectType)}'"));
            return deltas.Items.Cast<IStoreDelta>().Select(x => x.NId).ToList();
        }
    }
}
