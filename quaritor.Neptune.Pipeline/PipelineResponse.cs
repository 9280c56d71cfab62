/*
 * Result of a pipeline run: context, property data and messages. ErrorMessages and HasError filter
 * Messages afresh on each access; ContextAs is a direct cast that throws on a mismatched type.
 */
using System.Collections.Generic;
using System.Linq;

namespace quaritor.Neptune.Pipeline
{
    public class PipelineResponse
    {
        public IContext Context { get; set; }
        public PropData PropData { get; set; }
        
        public List<Message> Messages { get; set; } = new List<Message>();
        public bool HasError => ErrorMessages.Count > 0;
        public List<Message> ErrorMessages => Messages.Where(message => message.Error).ToList();

        public T ContextAs<T>() where T : IContext
        {
            return (T)Context;
        }
    }
}
