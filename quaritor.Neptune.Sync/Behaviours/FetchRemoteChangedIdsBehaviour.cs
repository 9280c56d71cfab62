/*
 * Queries the remote service for changes since SinceTimeStamp and records problems on the pipeline
 * context. The get step merges the returned ids into syncOpData.Ids; the commit step only runs the
 * query, leaving its effect in syncOpData.RemoteChangedIds; the delete step asks for remote
 * deletions instead. A non-zero ErrorCode from any query becomes a pipeline error rather than an
 * exception.
 */
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;

namespace quaritor.Neptune.Sync.Behaviours
{
    public class FetchRemoteChangedIdsBehaviour : IBehaviour
    {
        [BehaviourGet]
        [PreBatchBehaviour]
        public async Task GetAsync(SyncOpData context, PipeContext pipeContext)
        {
            var queryResults = await GetRemoteChangesSince(context, pipeContext);
            // Each returned delta contributes its NId, and Except then adds only ids not already
            // in context.Ids.
            var remoteChangedIds = queryResults.Items.Select(x => x.NId).ToList();
            context.Ids.AddRange(remoteChangedIds.Except(context.Ids));
        }

        [BehaviourCommit]
        [PreBatchBehaviour]
        public async Task CommitAsync(SyncOpData context, PipeContext pipeContext)
        {
            // The response is discarded; the step is needed for the RemoteChangedIds list that
            // later behaviours read.
            await GetRemoteChangesSince(context, pipeContext);
        }

        [BehaviourDelete]
        [PreBatchBehaviour]
        public async Task DeleteAsync(SyncOpData syncOpData, PipeContext pipeContext)
        {
            var deletedSinceQueryResponse = await RemoteFetchUtil.GetRemoteDeleteChangesSince(syncOpData);

            // The message is logged before the error check, so the deleted-id count appears even
            // when the query failed.
            pipeContext.AddMessage($"Found {syncOpData.RemoteDeletedIds.Count} deleted since[{syncOpData.SinceTimeStamp}]\n[{string.Join(", ", syncOpData.RemoteDeletedIds)}]");
            if (deletedSinceQueryResponse.ErrorCode != 0)
            {
                pipeContext.AddError(deletedSinceQueryResponse.ErrorCode, deletedSinceQueryResponse.ErrorMessage);
            }
        }
        
        /// <summary>
        /// Shared by the get and commit steps; the log line reads syncOpData.RemoteChangedIds after
        /// the fetch, so that list reflects this query.
        /// </summary>
        public static async Task<QueryResponse<DeltaDTO>> GetRemoteChangesSince(SyncOpData syncOpData, PipeContext pipeContext)
        {
            var queryResults = await RemoteFetchUtil.GetRemoteChangesSince(syncOpData);
            pipeContext.AddMessage($"Found {syncOpData.RemoteChangedIds.Count} online since[{syncOpData.SinceTimeStamp}] - [{string.Join(", ", syncOpData.RemoteChangedIds)}]");
            if (queryResults.ErrorCode != 0)
            {
                pipeContext.AddError(queryResults.ErrorCode, queryResults.ErrorMessage);
            }

            return queryResults;
        }
    }
}
