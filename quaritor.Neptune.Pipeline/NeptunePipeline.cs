/*
 * Holds one pipeline's settings: an Id generated as a new GUID string per instance, a new list of
 * the given behaviours, an event callback, termination flags and batch sizes.
 */
using System;
using System.Collections.Generic;

namespace quaritor.Neptune.Pipeline
{
    public class NeptunePipeline
    {
        public string Id { get; set; }
        public List<IBehaviour> Behaviours { get; set; }

        public Action<NeptunePipelineEvent> OnEvent { get; set; }
        public bool TerminateOnMessageError { get; set; } 
        public bool TerminateOnException { get; set; }
        public int SequentialBatchSize { get; set; } = 1;
        /// <summary>
        /// If passed to BatchFactory, int.MaxValue puts any non-empty collection into one batch,
        /// since Ceiling(n / int.MaxValue) is 1.
        /// </summary>
        public int BatchSize { get; set; } = int.MaxValue;

        public NeptunePipeline(params IBehaviour[] behaviours)
        {
            Id = Guid.NewGuid().ToString(); // generated automatically 
            Behaviours = new List<IBehaviour>(behaviours);
        }
    }
}
