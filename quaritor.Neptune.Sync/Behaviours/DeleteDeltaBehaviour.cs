/*
 * During the Do step, deletes the stored deltas for every id in LocalChangedIds and logs how many
 * went. Delta keys are the sync class name, a hyphen and the item id.
 */
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.Controller;
using quaritor.Neptune.Sync.DataObjects;

namespace quaritor.Neptune.Sync.Behaviours
{
    public class DeleteDeltaBehaviour<TStoreDelta> : IBehaviour
    {
        private readonly INeptuneStore _store;

        public DeleteDeltaBehaviour(INeptuneStore store)
        {
            _store = store;
        }

        [BehaviourDo]
        public async Task DoAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            var tableName = SyncClass.GetSyncClassName(syncOpData.SubjectType);
            // For a sync class name "Note" and id "42" the delta key is "Note-42".
            var localDeltaIds = syncOpData.LocalChangedIds.Select(x => tableName + "-" + x).ToList();
            var deleteResults = await _store.DeleteAsync(typeof(TStoreDelta), localDeltaIds);

            // The null-conditional keeps a null Items list from throwing, and the message is added
            // only when at least one delta was deleted.
            if (deleteResults.Items?.Count > 0)
            {
                pipeContext.AddMessage($"DeleteDeltaBehaviour {deleteResults.Items.Count} deleted");
            }
        }
    }
}
