/*
 * Builds the pipeline response from the final context, its pipe-context messages and the given
 * property data.
 */
namespace quaritor.Neptune.Pipeline
{
    public static class ProcessorUtils
    {
        internal static PipelineResponse CreateResponse(IContext context, PipeContext pipeContext, PropData propData) =>
             new PipelineResponse() { Context = context, PropData = propData, Messages = pipeContext.Messages };
    }
}
