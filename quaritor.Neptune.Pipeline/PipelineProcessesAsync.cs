/*
 * Runs a pipeline of behaviours over a context in three phases: a pre-batch pass over the whole
 * context, a concurrent pass over split batches, and a post-batch pass over the merged result.
 * Behaviour methods are found by reflection through their attributes. Each is invoked with the
 * context and a pipe context that collects messages. Each batch gets its own pipe context, and its
 * messages are appended to the base one only after all batches end, so the post phase and the
 * response see every message. Errors become messages, and the pipeline's termination flags decide
 * whether an error message or an exception stops further work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
namespace quaritor.Neptune.Pipeline
{
    public static class PipelineProcessesAsync
    {

        /// <summary>
        /// The base pipe context built here collects pre-batch messages, then every batch's
        /// messages, then post-batch messages, in that order.
        /// </summary>
        public static async Task<PipelineResponse> ProcessPipelineOperation(
            Type methodExecutionAttributeType,
            NeptunePipeline pipeline,
            IContext context)
        {
            var pipeContext = new PipeContext() { PipelineId = pipeline.Id };
            // Only behaviours with one method tagged with both the execution attribute and
            // PreBatchBehaviourAttribute take part here; if this phase rethrows under
            // TerminateOnException, the batches and the post phase never run.
            await ProcessBehaviourWithAttribute(methodExecutionAttributeType,
                new List<Type> {methodExecutionAttributeType, typeof(PreBatchBehaviourAttribute)},
                pipeline, pipeContext, context);
            
            var contexts = BatchFactory.CreateBatches(context.GetType(), context, pipeline.BatchSize);
            // A null or empty batch list falls back to one batch holding the whole context, so the
            // batch phase always runs at least once.
            contexts = contexts != null && contexts.Count != 0 ? contexts : new List<IContext>{context};
            // One fresh pipe context per batch, index-aligned with contexts, so concurrent batches
            // never append to the same message list.
            var pipeContexts = contexts.Select(c => new PipeContext() { PipelineId = pipeline.Id }).ToList();
            await ExecuteBehavioursInBatchesAsync(pipeline, methodExecutionAttributeType, contexts, pipeContexts);
            // Runs after every batch task has ended; messages are appended batch by batch in index
            // order, not in the order they were raised.
            MergePipeContextsIntoBase(pipeContext, pipeContexts);
            // From here the merged context replaces the original, so the post phase and the
            // response both see it.
            context = BatchFactory.Merge(context, contexts);
            await ProcessBehaviourWithAttribute(methodExecutionAttributeType,
                new List<Type> {methodExecutionAttributeType, typeof(PostBatchBehaviourAttribute)},
                pipeline, pipeContext, context);
            // PropData is read from the merged context, and the messages are the base pipe
            // context's.
            return ProcessorUtils.CreateResponse(context, pipeContext, context.PropData);
        }

        /// <summary>
        /// Only messages move across; other per-batch state such as CurrentBehaviourType stays on
        /// the batch pipe contexts.
        /// </summary>
        internal static void MergePipeContextsIntoBase(PipeContext baseContext, List<PipeContext> pipeContexts)
        {
            for(var i = 0; i < pipeContexts.Count; i++)
            {
                var pipeContext = pipeContexts[i];
                baseContext.Messages.AddRange(pipeContext.Messages);
            }
        }

        /// <summary>
        /// Starts one task per batch with no more than SequentialBatchSize running at once: the
        /// loop takes a semaphore slot before each start, and each task gives its slot back when it
        /// ends. Example: with SequentialBatchSize 2 and 5 batches, batches 0 and 1 start, and
        /// batch 2 waits until one of them finishes.
        /// </summary>
        static async Task ExecuteBehavioursInBatchesAsync(NeptunePipeline pipeline,
            Type methodExecutionAttribute, 
            List<IContext> contexts,
            List<PipeContext> pipeContexts)
        {
            Logger.Spam($"Pipeline.ExecuteBehavioursInBatchesAsync {methodExecutionAttribute.Name} ContextsCount[{contexts.Count}]");
            var semaphore = new SemaphoreSlim(pipeline.SequentialBatchSize);
            var taskQueueData = new ConcurrentQueue<QueueTaskItem>();

            for(var i = 0; i < contexts.Count; i++)
            {
                taskQueueData.Enqueue(new QueueTaskItem() {Context = contexts[i], PipeContext = pipeContexts[i]});
            }
            // Shared with every batch task; a task cancels it only when TerminateOnException is
            // on.
            var cancellationTokenSource = new CancellationTokenSource();

            var tasks = new List<Task>();
            // Dequeue order matches batch index, so batches start in index order.
            while(taskQueueData.TryDequeue(out var taskData))
            {
                await semaphore.WaitAsync();
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    // A batch asked to terminate: the queued batches are not started, and this
                    // cancelled task makes the wait below report it.
                    tasks.Add(Task.FromCanceled(cancellationTokenSource.Token));
                    break;
                }
                tasks.Add(GetSemaphoreTaskAsync(pipeline, methodExecutionAttribute, taskData, cancellationTokenSource, semaphore));
            }
            try
            {
                // WhenAll rethrows when any task faulted or was cancelled; the filter below sends
                // faults to the first handler and a cancellation alone to the second.
                await Task.WhenAll(tasks);
            }
            catch (Exception e) when (tasks.Any(t => t.Exception != null)) // A task has failed, allow other to complete.
            {
                
                Logger.LogError("Pipeline.ExecuteBehavioursInBatchesAsync: One or more tasks failed. Allowing other tasks to complete. " + e.Message);
            }
            catch // Task has forced a cancellation.
            {
                foreach(var task in tasks.Where(t => t.IsCompleted == false))
                {
                    task.Dispose();
                }
                // The cancellation note goes to the first batch's pipe context, so after merging
                // it sits among batch 0's messages.
                pipeContexts[0].AddMessage("Batch processing cancelled due to a reported behaviour error", 0);
            }
        }

        /// <summary>
        /// Runs every behaviour in pipeline order on one batch, calling for each the
        /// execution-attribute method and then the BehaviourDo method. The first exception,
        /// including one thrown by a termination check, skips the remaining behaviours for this
        /// batch only.
        /// </summary>
        private static async Task GetSemaphoreTaskAsync(NeptunePipeline pipeline, Type methodExecutionAttribute, QueueTaskItem taskData, CancellationTokenSource cancellationTokenSource, SemaphoreSlim semaphore)
        {
            try
            {
                var batchContext = taskData.Context;
                var pipeContext = taskData.PipeContext;
                foreach (var behaviour in pipeline.Behaviours)
                {
                    // Set before each invoke so the behaviour method can see which behaviour is
                    // current.
                    pipeContext.CurrentBehaviourType = behaviour.GetType();
                    pipeContext.PipelineId = pipeline.Id;
                    await Execute(methodExecutionAttribute, pipeline, behaviour, pipeContext, batchContext).ConfigureAwait(false);
                    // The check scans the whole batch message list, so once any error message is
                    // present every later check throws.
                    TerminateOnBehaviourError(pipeContext.Messages, pipeline.TerminateOnMessageError);
                    await Execute(typeof(BehaviourDoAttribute), pipeline, behaviour, pipeContext, batchContext).ConfigureAwait(false);
                    TerminateOnBehaviourError(pipeContext.Messages, pipeline.TerminateOnMessageError);
                }  
            }
            catch (Exception e)
            {
                var m = "NeptunePipeline: Critical Error in " + pipeline.GetType().Name +
                                    ": " + e.Message + "\n------------- Stack Trace Below -------------";
                // Recorded as a message, as the pre and post steps do, so the caller sees it.
                taskData.PipeContext.AddMessage(e.Message, -1);
                Logger.LogError(m);
                Logger.LogException(e);
                // Batches already running go on to finish; queued ones are not started.
                if (pipeline.TerminateOnException) cancellationTokenSource.Cancel();
            }
            finally
            {
                // Releasing in finally returns the slot even after a failure; otherwise the start
                // loop would wait forever once all slots were taken.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Throws on the first error message once termination on message errors is on; callers
        /// record this exception as a message.
        /// </summary>
        private static void TerminateOnBehaviourError(List<Message> messages, 
            bool terminateOnBehaviourError)
        {
            // With the flag off, error messages never stop processing.
            if (terminateOnBehaviourError == false) return;

            var hasError = DoesMessagesHaveError(messages);
            if (hasError == false) return;

            // Only the first error is reported, even when several exist.
            var error = GetFirstError(messages);
            throw new Exception("NeptunePipeline Critical in "+error.Type + ": "+
                                error.Description + "\n" + error.StackTrace);
        }

        private static bool DoesMessagesHaveError(List<Message> messages) => messages.Any(message => message.Error);

        private static Message GetFirstError(List<Message> messages) => messages.FirstOrDefault(message => message.Error);

        /// <summary>
        /// Keeps the batch phase from running methods that also carry the pre- or post-batch
        /// attribute, since those run in the outer phases.
        /// </summary>
        private static List<MethodInfo> GetMethodWithoutPreOrPostBehaviour(List<MethodInfo> methods)
        {
            return methods
                .Where(method => HasAttribute(method, typeof(PreBatchBehaviourAttribute)) == false)
                .Where(method => HasAttribute(method, typeof(PostBatchBehaviourAttribute)) == false).ToList();
        }

        private static bool HasAttribute(MethodInfo method, Type methodAttribute)
        {
            var attributes = method.GetCustomAttributes(true).ToList();
            // Matches the exact attribute type only, so a subclass of the attribute does not
            // count, unlike the IsDefined check used to select behaviours.
            var hasAttribute = attributes.Any(attribute => attribute.GetType() == methodAttribute);
            Logger.Spam($"Pipeline.HasAttribute {method.Name} methodAttribute[{methodAttribute.Name}] hasAttribute[{hasAttribute}]");
            return hasAttribute;
        }
        
        /// <summary>
        /// Execute an attribute on behaviours available in the pipeline
        /// </summary>
        /// <param name="methodAttribute">Attribute to execute on</param>
        /// <param name="requiredMethodAttributes">Attribute methods to search for, e.g. PreBatch type attributes</param>
        /// <param name="pipeline">Pipeline being processed</param>
        private static async Task ProcessBehaviourWithAttribute(Type methodAttribute,
            List<Type> requiredMethodAttributes,
            NeptunePipeline pipeline,
            PipeContext pipeContext, 
            IContext context)
        {
            var behaviours = GetBehavioursWithMethodAttribute(requiredMethodAttributes, pipeline);
            // The try wraps the whole loop, so the first exception ends the phase and later
            // behaviours are skipped even when the error is not rethrown.
            try
            {
                for(var i = 0; i < behaviours.Count; i++)
                {
                    var behaviour = behaviours[i];
                    pipeContext.CurrentBehaviourType = behaviour.GetType();
                    Logger.Spam($"Pipeline.ProcessBehaviourWithAttribute {methodAttribute.Name} {i} {behaviour.GetType().Name}");
                    await ExecuteWithAttribute(methodAttribute, requiredMethodAttributes, pipeline, behaviour, pipeContext, context);
                    // The Do step gets the same required-attribute list as the first call.
                    await ExecuteWithAttribute(typeof(BehaviourDoAttribute), requiredMethodAttributes, pipeline, behaviour, pipeContext, context);

                }
            }
            catch (Exception e)
            {
                var m = "NeptunePipeline: Error in " + pipeline.GetType().Name + ": " + e.Message + "\n------------- Stack Trace next error -------------";
                // Recorded on the phase's pipe context, so the error reaches the response even
                // when it is not rethrown.
                pipeContext.AddMessage(e.Message, -1);
                Logger.LogError(m);
                Logger.LogException(e);
                if (pipeline.TerminateOnException)
                {
                    Logger.LogException(e);
                    // The bare throw keeps the original stack trace and carries the error out of
                    // ProcessPipelineOperation.
                    throw;
                }
            }
        }

        /// <summary>
        /// Invokes only the first method the helper returns, passing the context and then the pipe
        /// context; a behaviour with no match is skipped for this step.
        /// </summary>
        private static async Task ExecuteWithAttribute(Type methodAttribute, 
            List<Type> requiredMethodAttributes, 
            NeptunePipeline pipeline,
            IBehaviour behaviour,
            PipeContext pipeContext, 
            IContext context)
        {
            Logger.Spam("Pipeline.ExecuteWithAttribute " + methodAttribute.Name + " " + behaviour.GetType().Name);
            var methodsWithAttribute = MethodInfoHelper.GetMethodWithAttribute(behaviour.GetType(), methodAttribute,
                requiredMethodAttributes);
            if (methodsWithAttribute.Count <= 0) return;

            var method = methodsWithAttribute[0];
            Logger.Spam("Pipeline.ExecuteWithAttribute.Invoke " + behaviour.GetType().Name+"."+method.Name);
            await MethodInvoker.InvokeMethodAsync(behaviour, method, new object[] {context, pipeContext});
            // Checked after the invoke, so the method runs before an earlier error message can
            // stop it. Example: in the post phase the base messages merged from batches may
            // already hold an error; with TerminateOnMessageError on, the first post behaviour
            // runs, then this check throws and ends the phase.
            TerminateOnBehaviourError(pipeContext.Messages, pipeline.TerminateOnMessageError);
        }

        /// <summary>
        /// Batch-phase counterpart of ExecuteWithAttribute: it requires only methodAttribute, then
        /// drops pre- and post-batch methods before taking the first match.
        /// </summary>
        private static async Task Execute(Type methodAttribute,
           NeptunePipeline pipeline,
            IBehaviour behaviour,
            PipeContext pipeContext, IContext context)
        {
            Logger.Spam("Pipeline.Execute " + methodAttribute.Name + " " + behaviour.GetType().Name);
            var methodsWithAttribute = MethodInfoHelper.GetMethodWithAttribute(behaviour.GetType(), methodAttribute,
                new List<Type> { methodAttribute });
            methodsWithAttribute = GetMethodWithoutPreOrPostBehaviour(methodsWithAttribute);
            if (methodsWithAttribute.Count <= 0) return;

            var method = methodsWithAttribute[0];
            Logger.Spam("Pipeline.Execute.Invoke " + behaviour.GetType().Name + "." + method.Name);
            await MethodInvoker.InvokeMethodAsync(behaviour, method, new object[] { context, pipeContext });
            TerminateOnBehaviourError(pipeContext.Messages, pipeline.TerminateOnMessageError);
        }
        
        private static List<IBehaviour> GetBehavioursWithMethodAttribute(List<Type> attributeTypes, NeptunePipeline pipeline)
        {
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            // A behaviour qualifies only if one single method, static or instance, public or not,
            // carries every listed attribute, inherited ones included. Example: [X, PreBatch] on
            // one method qualifies, but X on one method and PreBatch on another does not.
            var result  = pipeline.Behaviours.Where(b=> b.GetType().GetMethods(flags)
                        .Any(m => attributeTypes.All(attr=>m.IsDefined(attr, true)))).ToList();
            Logger.Spam($"Pipeline.GetBehavioursWithMethodAttribute {result.Count} with attributes[{string.Join(",", attributeTypes)}]");
            return result;
        }

    }
    /// <summary>
    /// Cache key pairing a data type with an interface type; ConcurrentDictionary's default
    /// comparer uses this IEquatable Equals, so two items with the same pair find the same entry.
    /// </summary>
    public class TypeCacheItem : IEquatable<TypeCacheItem>
    {
        public Type DataType {get; set;}
        public Type InterfaceType {get; set;}

        public bool Equals(TypeCacheItem other) => DataType == other.DataType && InterfaceType == other.InterfaceType;

        /// <summary>
        /// Null types hash as 0; multiplying the first hash by 397 keeps the swapped pairs (A, B)
        /// and (B, A) from generally hashing alike.
        /// </summary>
        public override int GetHashCode() => ((DataType?.GetHashCode() ?? 0) * 397) ^ (InterfaceType?.GetHashCode() ?? 0);
    }
    public static class TypeInterfaceCache  
    {
        static readonly ConcurrentDictionary<TypeCacheItem, bool> _cache = new ConcurrentDictionary<TypeCacheItem, bool>();
        public static bool ImplementsInterface(Type type, Type interfaceType)
        {
            var cacheKey = new TypeCacheItem { DataType = type, InterfaceType = interfaceType };
            // Under concurrent first calls the factory may run more than once for a key, but the
            // result is the same and only one value is kept.
            return _cache.GetOrAdd(cacheKey, key => key.InterfaceType.IsAssignableFrom(key.DataType));
        }
    }
}
