/*
 * Minimal context whose PropData starts as a new PropData instance rather than null.
 */
namespace quaritor.Neptune.Pipeline
{
    public class BasePipelineContext : IContext
    {
        public PropData PropData { get; set; } = new PropData();
    }
}
