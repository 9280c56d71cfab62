/*
 * Loads the ids of locally changed items for the commit, get and delete steps, storing them in
 * LocalChangedIds and merging them into syncOpData.Ids so later behaviours see one combined id
 * list. Commit and get read ids through SyncDeltaStoreUtil, while the delete step reads every item
 * id of the subject type straight from the store.
 */
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Tools;

namespace quaritor.Neptune.Sync.Behaviours
{
    [PreBatchBehaviour]
    public class FetchLocalDeltaIdsBehaviour<TStoreDelta> : IBehaviour
    {
        private readonly INeptuneStore _store;

        public FetchLocalDeltaIdsBehaviour(INeptuneStore store)
        {
            _store = store;
        }

        [BehaviourCommit]
        [PreBatchBehaviour]
        public async Task CommitAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            syncOpData.LocalChangedIds = await SyncDeltaStoreUtil<TStoreDelta>.GetLocalDeltaIds(_store, syncOpData.SubjectType);
            // Except adds only ids not already in Ids, so ids placed there by an earlier behaviour
            // are not repeated.
            syncOpData.Ids.AddRange(syncOpData.LocalChangedIds.Except(syncOpData.Ids));
            pipeContext.AddMessage($"CommitAsync [{syncOpData.LocalChangedIds.Count}] - {syncOpData.LocalChangedIds.Jsonify(true)}");
        }

        [BehaviourGet]
        [PreBatchBehaviour]
        public async Task GetAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            var getNIds = await SyncDeltaStoreUtil<TStoreDelta>.GetLocalDeltaIds(_store, syncOpData.SubjectType);
            // Unlike CommitAsync, this appends every fetched id without checking Ids for ones
            // already present.
            syncOpData.Ids.AddRange(getNIds);
            syncOpData.LocalChangedIds = getNIds;

            pipeContext.AddMessage($"FetchDeltaIdBehaviour GetAsync {getNIds.Count} - {getNIds.Jsonify(true)}");
        }

        [BehaviourDelete]
        [PreBatchBehaviour]
        public async Task DeleteAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            // Takes the ids of all stored items of the subject type, not just those with deltas,
            // so LocalChangedIds here covers the whole local set.
            var getNIds = await _store.GetNIds(syncOpData.SubjectType);
            syncOpData.Ids.AddRange(getNIds);
            syncOpData.LocalChangedIds = getNIds;

            pipeContext.AddMessage($"FetchDeltaIdBehaviour DeleteAsync {getNIds.Count} - {getNIds.Jsonify(true)}");
        }
    }
}
