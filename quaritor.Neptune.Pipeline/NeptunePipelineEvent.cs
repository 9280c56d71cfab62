/*
 * Progress event value carrying a progress type, counters and an optional item list. Because it is
 * a struct, Populate works on a copy and only its return value holds the changes. Create starts
 * from default values and uses the executed behaviour's Type as EventId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;

namespace quaritor.Neptune
{
    public struct NeptunePipelineEvent : IEvent
    {
        public Type TypeSubject { readonly get; set; }
        public object EventId { readonly get; set; }
        public ProgressType ProgressType;
        public int CurrentProgress;
        public int TotalProgress;
        public int BatchIndex;
        public int TotalBatches;
        public object ContextDataOfSomeFormMakeTGenericWhenReadyToImplementInsteadOfListItems;
        public List<object> Items { readonly get; set; }

        public List<T> ItemsAs<T>()
        {
            // Null Items gives an empty list; an item that is not a T makes Cast throw
            // InvalidCastException.
            return Items?.Cast<T>().ToList() ?? new List<T>();
        }

        public static NeptunePipelineEvent Create<TExecutedBehaviour>(ProgressType type, int currentProgress, int totalProgress, 
            List<object> items = null)
        {
            return Populate(new NeptunePipelineEvent(), type, typeof(TExecutedBehaviour), currentProgress, totalProgress, items);
        }

        /// <summary>
        /// BatchIndex, TotalBatches and TypeSubject are not set here and keep whatever e already
        /// held.
        /// </summary>
        public static NeptunePipelineEvent Populate(NeptunePipelineEvent e, ProgressType type, object eventId, int currentProgress, int totalProgress,
            List<object> items = null)
        {
            e.ProgressType = type;
            e.EventId = eventId;
            e.CurrentProgress = currentProgress;
            e.TotalProgress = totalProgress;
            e.Items = items;
            return e;
        }
        
    }
}
