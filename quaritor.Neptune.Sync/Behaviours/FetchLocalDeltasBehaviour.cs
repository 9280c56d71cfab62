/*
 * In the commit step, loads both the stored deltas and the syncable objects for the ids in
 * LocalChangedIds and puts them on syncOpData for later behaviours to send. It relies on
 * LocalChangedIds already being set, which the commit pipeline arranges by running
 * FetchLocalDeltaIdsBehaviour earlier.
 */
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Tools;

namespace quaritor.Neptune.Sync.Behaviours
{
    public class FetchLocalDeltasBehaviour<TStoreDelta> : IBehaviour
    {
        private readonly INeptuneStore _store;

        public FetchLocalDeltasBehaviour(INeptuneStore store)
        {
            _store = store;
        }

        [BehaviourCommit]
        public async Task CommitAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            pipeContext.AddMessage($"FetchLocalDeltasBehaviour CommitAsync");
            // SendToServerDeltas holds the deltas for LocalChangedIds, ready for the send
            // behaviour that follows.
            syncOpData.SendToServerDeltas = await SyncDeltaStoreUtil<TStoreDelta>.GetLocalStoredDeltas(_store, syncOpData.SubjectType,
                syncOpData.LocalChangedIds);
            // Loaded with the same ids so the objects line up with the deltas fetched just before;
            // the closing message logs all three counts for comparison.
            syncOpData.LocalSyncableObjects = await SyncDeltaStoreUtil<TStoreDelta>.GetLocalSyncableObjects(_store,
                syncOpData.SubjectType, syncOpData.LocalChangedIds);
            pipeContext.AddMessage($"LocalChangedIdsCount[{syncOpData.LocalChangedIds.Count}], " +
                                   $"LocalSyncableObjects[{syncOpData.LocalSyncableObjects.Count}], " +
                                   $"SentToServerDeltas[{syncOpData.SendToServerDeltas.Count}]");
        }
    }
}
