/*
 * Syncs one type by running four pipelines in a fixed order (get, remote-missing, commit, delete),
 * each with its own fresh SyncOpData, and gathers their ids and messages into a single SyncResult.
 * Every pipeline's events pass through OnEventForwarder, which maps step names to a 1–4 progress
 * scale and forwards only events that move progress forward. The last progress index is shared
 * across all four pipelines and reset at the start of each Sync, so one controller should not run
 * overlapping syncs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.Behaviours;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;

namespace quaritor.Neptune.Sync.Controller
{
    // need the pipeline at constructions to notify
    public class SyncerController<TStoreDelta>
    {
        private SyncTable _neptuneCommitTable;
        private SyncTable _neptuneGetTable;
        private SyncTable _neptuneDeleteTable;
        private SyncTable _neptuneForcePushTable;
        private readonly TableOnlineNameMap _tableOnlineNameMap;
        /// <summary>
        /// Receives the start and completion events raised directly by Sync and the filtered
        /// pipeline events passed on by OnEventForwarder.
        /// </summary>
        public Action<NeptunePipelineEvent> OnEvents;
        public Action<SyncResult> OnSyncResult;
        /// <summary>
        /// Highest progress step forwarded so far; starting at -1 lets the first event through,
        /// since progress values begin at 0.
        /// </summary>
        private int LastProgressIndex { get; set; } = -1;

        public SyncerController(TableOnlineNameMap tableOnlineNameMap, INeptuneStore store)
        {
            // Must run before the listener registrations below, because it is what assigns the
            // four table fields.
            SetupPipelines(store);
            _tableOnlineNameMap = tableOnlineNameMap;
            _neptuneCommitTable.Observer.AddOnEventListener(OnEventForwarder);
            _neptuneGetTable.Observer.AddOnEventListener(OnEventForwarder);
            _neptuneDeleteTable.Observer.AddOnEventListener(OnEventForwarder);
            _neptuneForcePushTable.Observer.AddOnEventListener(OnEventForwarder);
        }

        private void OnEventForwarder(NeptunePipelineEvent npe)
        {
            // Get, commit and delete events are mapped to steps 1, 2 and 3 of 4; events with any
            // other id keep the progress they arrived with.
            if (npe.EventId is string s)
            {
                switch (s)
                {
                    case "IBehaviourGet":
                        npe.CurrentProgress = 1;
                        npe.TotalProgress = 4;
                        break;
                    case "IBehaviourCommit":
                        npe.CurrentProgress = 2;
                        npe.TotalProgress = 4;
                        break;
                    case "IBehaviourDelete":
                        npe.CurrentProgress = 3;
                        npe.TotalProgress = 4;
                        break;
                }
            }

            // Drops events that do not advance progress: once a commit event (2) is forwarded,
            // later get (1) or commit (2) events are skipped. The start event raised by Sync
            // bypasses this method and does not move the index.
            if (npe.CurrentProgress <= LastProgressIndex)
            {
                return;
            }

            LastProgressIndex = npe.CurrentProgress;
            OnEvents?.Invoke(npe);
        }


        public async Task<SyncResult> Sync<T>(AccessCredentials serviceCredentials, uint since = 0)
        {
            LastProgressIndex = -1;
            // One timestamp is taken per run and passed to all four pipelines, so every step
            // records the same sync time.
            var syncTimeNowUnix = (uint) DateTimeOffset.Now.ToUnixTimeSeconds();
            var syncResult = new SyncResult {ClassType = typeof(T), SyncedAt = syncTimeNowUnix};

            OnEvents?.Invoke(NeptunePipelineEvent.Create<BehaviourGetAttribute>(ProgressType.FromClient, 0, 4, new List<object>()));
            // Remote-missing runs after get and before commit, so deltas it writes to the store
            // already exist when the commit pipeline reads local delta ids.
            await ExecuteGetSync<T>(syncResult, serviceCredentials, syncTimeNowUnix, since);
            await ExecuteRemoteMissingSync<T>(syncResult, serviceCredentials, syncTimeNowUnix);
            await ExecuteCommitSync<T>(syncResult, serviceCredentials, syncTimeNowUnix, since);
            await ExecuteDeleteSync<T>(syncResult, serviceCredentials, syncTimeNowUnix, since);

            OnEvents?.Invoke(NeptunePipelineEvent.Create<BehaviourDeleteAttribute>(ProgressType.Completed, 4, 4, new List<object>()));
           
            // Several steps can add the same id, for example get and commit both add returned
            // delta ids, so each list is deduplicated before the result is published.
            syncResult.UpdatedIds = syncResult.UpdatedIds.Distinct().ToList();
            syncResult.DeletedIds = syncResult.DeletedIds.Distinct().ToList();
            syncResult.PushedIds = syncResult.PushedIds.Distinct().ToList();

            OnSyncResult?.Invoke(syncResult);
            
            return syncResult;
        }

        private async Task ExecuteGetSync<T>(SyncResult syncResults, AccessCredentials serviceCredentials, uint syncTimeNowUnix, uint since)
        {
            var syncOps = CreateSyncOpData<T>(serviceCredentials, ActionType.Get, syncTimeNowUnix, since);
            var pipelineResponse = await _neptuneGetTable.SyncGet(syncOps);
            // A null RemoteDeltas contributes no ids instead of throwing.
            syncResults.UpdatedIds.AddRange(syncOps.RemoteDeltas?.Select(x => x.NId) ?? new List<string>());
            syncResults.PipelineMessages.AddRange(pipelineResponse.Messages);
        }


        private async Task ExecuteCommitSync<T>(SyncResult syncResults, AccessCredentials serviceCredentials, uint syncTimeNowUnix,
            uint since)
        {
            var syncOps = CreateSyncOpData<T>(serviceCredentials, ActionType.Commit, syncTimeNowUnix, since);
            var pipelineResponse = await _neptuneCommitTable.SyncCommit<T>(syncOps);
            // Ids whose local deltas were loaded for the commit are recorded as pushed.
            syncResults.PushedIds.AddRange(syncOps.LocalChangedIds);
            syncResults.UpdatedIds.AddRange(syncOps.RemoteDeltas?.Select(x => x.NId) ?? new List<string>());
            syncResults.PipelineMessages.AddRange(pipelineResponse.Messages);
        }

        private async Task ExecuteDeleteSync<T>(SyncResult syncResults, AccessCredentials serviceCredentials, uint syncTimeNowUnix,
            uint since)
        {
            var syncOps = CreateSyncOpData<T>(serviceCredentials, ActionType.Delete, syncTimeNowUnix, since);
            var pipelineResponse = await _neptuneDeleteTable.SyncDelete(syncOps);
            // Whatever this op holds in RemoteChangedIds after the delete pipeline counts as both
            // deleted and updated.
            syncResults.DeletedIds.AddRange(syncOps.RemoteChangedIds);
            syncResults.UpdatedIds.AddRange(syncOps.RemoteChangedIds);
            syncResults.PipelineMessages.AddRange(pipelineResponse.Messages);
        }

        private async Task ExecuteRemoteMissingSync<T>(SyncResult syncResults, AccessCredentials serviceCredentials, uint syncTimeNowUnix)
        {
            // since is left out here, so it defaults to 0 and the remote query covers the whole
            // range rather than changes after the caller's timestamp.
            var syncOps = CreateSyncOpData<T>(serviceCredentials, ActionType.Commit, syncTimeNowUnix);
            var pipelineResponse = await _neptuneForcePushTable.SyncCommit<T>(syncOps);
            syncResults.UpdatedIds.AddRange(syncOps.LocalChangedIds);
            syncResults.PipelineMessages.AddRange(pipelineResponse.Messages);
        }

        public async Task<object> ForceDeltaUpdate<T>()
        {
            // Runs only the remote-missing pipeline, with no credentials and zero timestamps; the
            // pipeline response is discarded and the method always returns null.
            var syncOps = CreateSyncOpData<T>(null, ActionType.Commit, 0, 0);
            await _neptuneForcePushTable.SyncCommit<T>(syncOps);
            return null;
        }


        private SyncOpData CreateSyncOpData<T>(AccessCredentials serviceCredentials, ActionType actionType, uint syncTimestamp,
            uint since = 0)
        {
            return new SyncOpData(typeof(T))
            {
                Credentials = serviceCredentials,
                SinceTimeStamp = since,
                SyncAtTimestamp = syncTimestamp,
                TableMapInfo = _tableOnlineNameMap[typeof(T).Name],
                ActionType = actionType
            };
        }

        private void SetupPipelines(INeptuneStore store)
        {
            _neptuneCommitTable = new SyncTable(CreateCommitPipeline(store));
            _neptuneGetTable = new SyncTable(CreateGetPipeline(store));
            _neptuneDeleteTable = new SyncTable(CreateDeletePipeline(store));
            _neptuneForcePushTable = new SyncTable(CreateRemoteMissingPipeline(store));
        }


        /// <summary>
        /// Step order matters: local delta ids and remote ids are collected, deltas for those ids
        /// are loaded and sent, returned deltas are processed and stored, and only then are the
        /// local deltas deleted.
        /// </summary>
        private static NeptunePipeline CreateCommitPipeline(INeptuneStore store)
        {
            return new NeptunePipeline(new FetchLocalDeltaIdsBehaviour<TStoreDelta>(store), new FetchRemoteChangedIdsBehaviour(), new FetchLocalDeltasBehaviour<TStoreDelta>(store), new SendToServerBehaviour<TStoreDelta>(), new ProcessReturnDeltasForCommitBehaviour(),
                new SyncStoreBehaviour(store), new DeleteDeltaBehaviour<TStoreDelta>(store))
            {
                Id = "SyncCommit",
                TerminateOnException = true,
                TerminateOnMessageError = true,
                BatchSize = 25,
                SequentialBatchSize = 5
            };
        }

        /// <summary>
        /// Like the commit pipeline but with PrepareNoLocalDeltasBehaviour in place of loading
        /// local deltas, no delta deletion at the end, and a batch size of 50.
        /// </summary>
        private static NeptunePipeline CreateGetPipeline(INeptuneStore store)
        {
            return new NeptunePipeline(new FetchLocalDeltaIdsBehaviour<TStoreDelta>(store), new FetchRemoteChangedIdsBehaviour(), new PrepareNoLocalDeltasBehaviour(store), new SendToServerBehaviour<TStoreDelta>(), new ProcessReturnDeltasForCommitBehaviour(), new SyncStoreBehaviour(store))
            {
                Id = "SyncGet",
                TerminateOnException = true,
                TerminateOnMessageError = true,
                BatchSize = 50,
                SequentialBatchSize = 5
            };
        }

        private static NeptunePipeline CreateDeletePipeline(INeptuneStore store)
        {
            // No termination flags are set, so this pipeline keeps NeptunePipeline's defaults for
            // exceptions and message errors.
            return new NeptunePipeline(new FetchRemoteChangedIdsBehaviour(), new SyncStoreBehaviour(store))
            {
                Id = "SyncDelete",
                BatchSize = 50
            };
        }

        private static NeptunePipeline CreateRemoteMissingPipeline(INeptuneStore store)
        {
            // FetchRemoteChangedIdsBehaviour comes first because the missing-items behaviour
            // filters local ids against the RemoteChangedIds it produces.
            return new NeptunePipeline(new FetchRemoteChangedIdsBehaviour(), new CreateRemoteMissingItemsWithLocalItemsBehaviour<TStoreDelta>(store))
            {
                Id = "SyncRemoteMissing",
                TerminateOnException = true,
                TerminateOnMessageError = true,
                BatchSize = 25,
                SequentialBatchSize = 5
            };
        }
    }
}
