/*
 * Wraps one pipeline and runs commit, get and delete operations through it, publishing progress to
 * Observer around each run. Each method creates a single event and sends it with progress 0. It
 * then awaits the behaviour run, sets the progress to the behaviour count and the items from the
 * response, and sends the same event object again.
 */
using System;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.Behaviours;
using quaritor.Neptune.Sync.DataObjects;

namespace quaritor.Neptune.Sync
{
    public class SyncTable
    {
        public readonly NeptunePipeline Pipeline;
        /// <summary>
        /// Subscribers get the same event instance twice per operation. A subscriber that keeps the
        /// reference will see it changed by the second send.
        /// </summary>
        public readonly EventSubjectController<NeptunePipelineEvent> Observer = new EventSubjectController<NeptunePipelineEvent>();

        public SyncTable(NeptunePipeline pipeline)
        {
            Pipeline = pipeline;
        }

        public async Task<PipelineResponse> SyncCommit<T>(SyncOpData syncOpData)
        {
            // Progress starts at 0 of Pipeline.Behaviours.Count. Here the subject type is set on
            // the event itself, whereas get and delete pass SyncOpData.SubjectType to Invoke
            // instead.
            NeptunePipelineEvent npe = NeptunePipelineEvent.Create<BehaviourCommitAttribute>(ProgressType.Ended, 0, Pipeline.Behaviours.Count, null );
            npe.TypeSubject = typeof(T);
            Observer.Invoke(npe);
            var response = await SyncExecuteBehaviours.Commit<T>(Pipeline, syncOpData);
            npe.CurrentProgress = Pipeline.Behaviours.Count;
            // Items are read from the response context as SyncOpData, so the second event reports
            // the items as they stand after the behaviours ran.
            npe.Items = response.ContextAs<SyncOpData>().Items;
            Observer.Invoke(npe);

            return response;
        }

        public async Task<PipelineResponse> SyncGet(SyncOpData syncOpData)
        {
            NeptunePipelineEvent npe = NeptunePipelineEvent.Create<BehaviourGetAttribute>(ProgressType.Ended, 0, Pipeline.Behaviours.Count, null );
            Observer.Invoke(syncOpData.SubjectType, npe);
            var response = await SyncExecuteBehaviours.Get(Pipeline, syncOpData);
            npe.CurrentProgress = Pipeline.Behaviours.Count;
            npe.Items = response.ContextAs<SyncOpData>().Items;
            Observer.Invoke(syncOpData.SubjectType, npe);

            return response;
        }

        public async Task<PipelineResponse> SyncDelete(SyncOpData syncOpData)
        {
            NeptunePipelineEvent npe = NeptunePipelineEvent.Create<BehaviourDeleteAttribute>(ProgressType.Ended, 0, Pipeline.Behaviours.Count, null );
            Observer.Invoke(syncOpData.SubjectType, npe);
            var response = await SyncExecuteBehaviours.DeleteAsync(Pipeline, syncOpData);
            npe.CurrentProgress = Pipeline.Behaviours.Count;
            npe.Items = response.ContextAs<SyncOpData>().Items;
            Observer.Invoke(syncOpData.SubjectType, npe);

            return response;
        }
    }
}
