/*
 * Connects CRUD pipeline steps to an INeptuneStore. The attribute-marked methods commit, read and
 * delete items of the context's subject type through the store, add what comes back to the
 * context's item list, and write a summary message to the pipe context. Reading fetches only ids
 * whose items are not already in the context.
 */
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using System.Linq;
using System.Threading.Tasks;

namespace quaritor.Neptune.Behaviours
{

    public class NeptuneStoreBehavior : IBehaviour
    {
        readonly INeptuneStore _store;

        public NeptuneStoreBehavior(INeptuneStore store)
        {
            _store = store;
        }

        [BehaviourCommit]
        public async Task CommitAsync(CrudContext context, PipeContext pipeContext)
        {
            await _store.CommitAsync(context.SubjectType, context.Items);
            pipeContext.AddMessage($"Committed[{context.SubjectType.Name}] Count[{context.Items.Count}]");
        }

        [BehaviourGet]
        public async Task GetAsync(CrudContext context, PipeContext pipeContext)
        {
            // These are the ids of items already in the context, so they are not fetched again.
            var knownItemIds = context.Items.Select(NeptuneId.Value).ToList();

            var idsToWorkWith = new System.Collections.Generic.List<string>();
            if (context.Ids == null)
            {
                // When no ids are given, the store chooses them using the context's PropData.
                idsToWorkWith = await _store.GetNIds(context.SubjectType, context.PropData );
            }
            else
            {
                idsToWorkWith.AddRange(context.Ids);
            }

            // Example: with ids a, b and c and item b already loaded, only a and c are fetched.
            var idsToGet = idsToWorkWith.Except(knownItemIds).ToList();

            var fetched = await _store.GetAsync(context.SubjectType, idsToGet).ConfigureAwait(false);
            // A null result or item list leaves the context unchanged and writes no message.
            if (fetched == null || fetched.Items == null) return;

            context.Items.AddRange(fetched.Items);

            pipeContext.AddMessage($"Store[{_store.GetType().Name}] FromStore[{fetched.Items.Count}] IdsToWorkWith[{idsToWorkWith?.Count ?? -1}] KnownItemsIds[{knownItemIds.Count}] IdsToGetFromStore[{idsToGet?.Count ?? -1}]");
        }

        [BehaviourDelete]
        public async Task DeleteAsync(CrudContext context, PipeContext pipeContext)
        {
            var deleteResult = await _store.DeleteAsync(context.SubjectType, context.Ids).ConfigureAwait(false);

            // A null result adds no items, and the message then reports zero deleted.
            context.Items.AddRange(deleteResult?.Deleted ?? new System.Collections.Generic.List<object>());
            pipeContext.AddMessage($"Deleted[{context.SubjectType.Name}] Result.Deleted[{deleteResult?.Deleted?.Count ?? 0}]");
        }
    }
}
