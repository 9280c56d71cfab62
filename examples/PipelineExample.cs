/*
 * Runs a pipeline of two behaviours over five padded strings and prints the messages the run
 * collected and the items read back from the response's context. It then builds one completion
 * event from those items and invokes it on an event controller that holds a typed and a catch-all
 * listener. RunAsync names ExampleStepAttribute as the attribute to run, and every method of
 * TrimBehaviour and UppercaseBehaviour carries it. Each of those methods reads ItemsContext.Items
 * and adds a message to the PipeContext, and two of them also replace the list.
 */
using quaritor.Neptune;
using quaritor.Neptune.Pipeline;

/// <summary>
/// A batch pipeline of two behaviours over a list of items, then one event routed to a typed and a
/// catch-all listener.
/// </summary>
public static class PipelineExample
{
    /// <summary>The execution attribute this pipeline runs, as a library caller defines one.</summary>
    public class ExampleStepAttribute : Attribute
    {
    }

    public class ItemsContext : BasePipelineContext
    {
        public List<string> Items { get; set; } = new List<string>();
    }

    public class TrimBehaviour : IBehaviour
    {
        [ExampleStep, PreBatchBehaviour]
        public void Count(ItemsContext context, PipeContext pipe) => pipe.AddMessage($"{context.Items.Count} items to process");

        [ExampleStep]
        public void Trim(ItemsContext context, PipeContext pipe)
        {
            // Assigns a new trimmed list instead of editing the old one, so the message below
            // counts the list just built.
            context.Items = context.Items.Select(item => item.Trim()).ToList();
            pipe.AddMessage($"trimmed a batch of {context.Items.Count}");
        }
    }

    public class UppercaseBehaviour : IBehaviour
    {
        [ExampleStep]
        public Task UppercaseAsync(ItemsContext context, PipeContext pipe)
        {
            context.Items = context.Items.Select(item => item.ToUpperInvariant()).ToList();
            pipe.AddMessage($"uppercased {string.Join(",", context.Items)}");
            return Task.CompletedTask;
        }

        [ExampleStep, PostBatchBehaviour]
        public void Report(ItemsContext context, PipeContext pipe) => pipe.AddMessage($"merged {context.Items.Count} items");
    }

    public static async Task<int> RunAsync()
    {
        var pipeline = new NeptunePipeline(new TrimBehaviour(), new UppercaseBehaviour()) { BatchSize = 2 };
        // Whichever order the two steps run in, each item ends trimmed and uppercased: for example
        // " reef " becomes "REEF".
        var context = new ItemsContext { Items = new List<string> { " reef ", "wreck ", " cave", "wall", " drift " } };

        var response = await PipelineProcessesAsync.ProcessPipelineOperation(typeof(ExampleStepAttribute), pipeline, context);
        foreach (var message in response.Messages)
            Console.WriteLine(message.ToReportString());
        var merged = response.ContextAs<ItemsContext>().Items;
        Console.WriteLine("merged items: " + string.Join(", ", merged));

        var events = new EventSubjectController<NeptunePipelineEvent>();
        events.AddOnEventListener<ItemsContext>(typeof(UppercaseBehaviour),
            e => Console.WriteLine($"typed listener: {e.ProgressType} {e.CurrentProgress}/{e.TotalProgress}"));
        // The cast to Type throws InvalidCastException for any event whose EventId is not a Type.
        events.AddOnEventListener(e => Console.WriteLine($"catch-all listener: {((Type)e.EventId).Name} {e.ProgressType}"));
        var completed = NeptunePipelineEvent.Create<UppercaseBehaviour>(ProgressType.Completed, merged.Count, merged.Count, merged.Cast<object>().ToList());
        // Set to the same ItemsContext type that the typed listener was registered with.
        completed.TypeSubject = typeof(ItemsContext);
        events.Invoke(completed);
        return 0;
    }
}
