/*
 * Internal pairing of an IContext with its PipeContext.
 */
namespace quaritor.Neptune.Pipeline
{
    class QueueTaskItem
    {
        public IContext Context { get; set; }
        public PipeContext PipeContext { get; set; }
    }
}
