/*
 * Exercise the Neptune pipeline. Behaviour methods carrying the chosen marker attribute run
 * against a context, BatchFactory splits that context into batches, and the response gathers their
 * messages and errors. These tests fix the order in which pre-batch, per-batch and post-batch
 * steps run, and how an error message or an exception stops or spares the remaining batches. They
 * also cover how contexts are split on their collections and merged back, and how
 * EventSubjectController routes events to listeners.
 */
using quaritor.Neptune;
using quaritor.Neptune.Pipeline;
using Xunit;

public class PipelineTests
{
    public class ItemsContext : BasePipelineContext
    {
        public List<int> Items { get; set; } = new List<int>();
    }

    public class NamedItemsContext : ItemsContext
    {
        public string[] Names { get; set; } = new string[0];
        public string Label { get; set; }
    }

    /// <summary>
    /// Marker passed to ProcessPipelineOperation to choose which behaviour methods run; it carries
    /// no data.
    /// </summary>
    public class RunAttribute : Attribute
    {
    }

    public class DoubleBehaviour : IBehaviour
    {
        /// <summary>
        /// Also marked PreBatchBehaviour, so it runs once on the whole context before splitting,
        /// which is why it sees all five items.
        /// </summary>
        [PreBatchBehaviour, Run]
        public void Before(ItemsContext context, PipeContext pipe) => pipe.AddMessage($"before {context.Items.Count}");

        [Run]
        public Task DoubleAsync(ItemsContext context, PipeContext pipe)
        {
            for (var i = 0; i < context.Items.Count; i++)
                context.Items[i] *= 2;
            pipe.AddMessage($"doubled {context.Items.Count}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs once after merging, so the sum covers every doubled item: 2+4+6+8+10 = 30.
        /// </summary>
        [PostBatchBehaviour, Run]
        public void After(ItemsContext context, PipeContext pipe) => pipe.AddMessage($"after {context.Items.Sum()}");
    }

    public class FailingBehaviour : IBehaviour
    {
        [Run]
        public void Fail(ItemsContext context, PipeContext pipe) => pipe.AddError(7, "broken");
    }

    [Fact]
    public async Task PipelineRunsPreBatchedAndPostSteps()
    {
        // BatchSize 2 splits five items into batches of 2, 2 and 1, giving one doubled message per
        // batch in that order.
        var pipeline = new NeptunePipeline(new DoubleBehaviour()) { BatchSize = 2 };
        var context = new ItemsContext { Items = new List<int> { 1, 2, 3, 4, 5 } };

        var response = await PipelineProcessesAsync.ProcessPipelineOperation(typeof(RunAttribute), pipeline, context);

        Assert.Equal(new[] { 2, 4, 6, 8, 10 }, response.ContextAs<ItemsContext>().Items);
        var texts = response.Messages.Select(m => m.Description).ToList();
        Assert.Equal("before 5", texts.First());
        Assert.Equal(new[] { "doubled 2", "doubled 2", "doubled 1" }, texts.Skip(1).Take(3));
        Assert.Equal("after 30", texts.Last());
        Assert.False(response.HasError);
    }

    [Fact]
    public async Task AnErrorMessageStopsTheBatchWhenAsked()
    {
        // With TerminateOnMessageError, the code 7 error added by FailingBehaviour stops the run
        // before DoubleBehaviour doubles the single item, so it stays 1.
        var pipeline = new NeptunePipeline(new FailingBehaviour(), new DoubleBehaviour()) { TerminateOnMessageError = true };
        var context = new ItemsContext { Items = new List<int> { 1 } };

        var response = await PipelineProcessesAsync.ProcessPipelineOperation(typeof(RunAttribute), pipeline, context);

        Assert.True(response.HasError);
        Assert.Equal(7, response.ErrorMessages.Single().Code);
        // This is checked on the caller's own context object, not on the response's.
        Assert.Equal(new[] { 1 }, context.Items);
    }

    [Fact]
    public void BatchFactorySplitsOnTheLargestCollectionAndMerges()
    {
        // Items and Names both have five elements; Label is not a collection and goes by reference
        // into every batch.
        var context = new NamedItemsContext { Items = new List<int> { 1, 2, 3, 4, 5 }, Names = new[] { "a", "b", "c", "d", "e" }, Label = "shared" };

        // The largest collection sets the batch count, and other collections are cut at the same
        // positions, so batch 1 takes the third and fourth element of each.
        var batches = BatchFactory.CreateBatches<NamedItemsContext>(context, 2);

        Assert.Equal(new[] { 2, 2, 1 }, batches.Select(b => b.Items.Count));
        Assert.Equal(new[] { "c", "d" }, batches[1].Names);
        Assert.Equal(new[] { "e" }, batches[2].Names);
        Assert.All(batches, b => Assert.Same("shared", b.Label));
        // A context whose only collection is empty gives null rather than an empty list of
        // batches.
        Assert.Null(BatchFactory.CreateBatches(typeof(ItemsContext), new ItemsContext(), 2));
        // A shorter array runs out before the largest collection.
        context.Names = new[] { "a" };
        // Only the first batch gets the single name; the later two get empty arrays instead of an
        // error.
        Assert.Equal(new[] { 1, 0, 0 }, BatchFactory.CreateBatches<NamedItemsContext>(context, 2).Select(b => b.Names.Length));
        context.Names = new[] { "a", "b", "c", "d", "e" };

        // Merging joins each batch's collections in batch order, so an item added to the first
        // batch lands after its 1 and 2.
        batches[0].Items.Add(9);
        var merged = (NamedItemsContext)BatchFactory.Merge(context, batches.Cast<IContext>().ToList());
        Assert.Equal(new[] { 1, 2, 9, 3, 4, 5 }, merged.Items);
        Assert.Equal(new[] { "a", "b", "c", "d", "e" }, merged.Names);
        // With a single batch, Merge returns that batch object itself rather than a new context.
        var single = new List<IContext> { batches[2] };
        Assert.Same(batches[2], BatchFactory.Merge(context, single));
    }

    public class TaggedContext : BasePipelineContext
    {
        /// <summary>
        /// Declared as ICollection, so splitting and merging must handle an interface-typed
        /// property, not only List or array.
        /// </summary>
        public ICollection<int> Tags { get; set; } = new List<int>();
        /// <summary>
        /// BatchIgnore leaves Kept out of the merge, so the result keeps the original's 7 rather
        /// than the batches' empty lists.
        /// </summary>
        [BatchIgnore]
        public List<int> Kept { get; set; } = new List<int>();
    }

    public class FixedTaggedContext : TaggedContext
    {
        /// <summary>
        /// Getter-only, so merge must fill the existing list; the result is the batches' lists
        /// joined, 5 then 6, without the original's own 5 added again.
        /// </summary>
        public List<int> Fixed { get; } = new List<int>();
    }

    [Fact]
    public void BatchFactoryMergesInterfaceTypedGetterOnlyAndIgnoredCollections()
    {
        var tagged = new TaggedContext { Tags = new List<int> { 1, 2, 3 } };
        // Three tags in batches of two give counts 2 and 1.
        Assert.Equal(new[] { 2, 1 }, BatchFactory.CreateBatches<TaggedContext>(tagged, 2).Select(b => b.Tags.Count));

        var context = new FixedTaggedContext { Tags = new List<int> { 1, 2, 3 }, Kept = new List<int> { 7 } };
        context.Fixed.Add(5);
        var first = new FixedTaggedContext { Tags = new List<int> { 1, 2 } };
        first.Fixed.Add(5);
        var second = new FixedTaggedContext { Tags = new List<int> { 3 } };
        second.Fixed.Add(6);
        var merged = (FixedTaggedContext)BatchFactory.Merge(context, new List<IContext> { first, second });

        Assert.Equal(new[] { 1, 2, 3 }, merged.Tags);
        Assert.Equal(new[] { 7 }, merged.Kept);
        Assert.Equal(new[] { 5, 6 }, merged.Fixed);
    }

    public class ThrowOnOneBehaviour : IBehaviour
    {
        [Run]
        public async Task RunAsync(ItemsContext context, PipeContext pipe)
        {
            // Yields first, so the throw happens after the method has gone asynchronous, inside
            // the awaited task.
            await Task.Yield();
            if (context.Items.Contains(1))
                throw new InvalidOperationException("one is not allowed");
            // Batches without a 1 multiply their only element by ten, so 2 and 3 become 20 and 30.
            context.Items[0] *= 10;
        }
    }

    [Fact]
    public async Task AThrowingBatchIsReportedAndStopsTheQueuedOnesWhenAsked()
    {
        foreach (var terminate in new[] { false, true })
        {
            // BatchSize 1 puts each item in its own batch, and the first batch, holding 1, throws.
            var pipeline = new NeptunePipeline(new ThrowOnOneBehaviour()) { BatchSize = 1, TerminateOnException = terminate };
            var context = new ItemsContext { Items = new List<int> { 1, 2, 3 } };

            var response = await PipelineProcessesAsync.ProcessPipelineOperation(typeof(RunAttribute), pipeline, context);

            // In both modes the exception comes back as a message with code -1 and its text.
            Assert.Contains(response.Messages, m => m.Code == -1 && m.Description == "one is not allowed");
            // When terminating, no value changes; otherwise the other two batches are still
            // processed and merged around the failed batch's untouched 1.
            Assert.Equal(terminate ? new[] { 1, 2, 3 } : new[] { 1, 20, 30 }, response.ContextAs<ItemsContext>().Items);
            // Only the terminating run adds a message starting with Batch processing cancelled.
            Assert.Equal(terminate, response.Messages.Any(m => m.Description.StartsWith("Batch processing cancelled")));
        }
    }

    private class TestEvent : IEvent
    {
        public Type TypeSubject { get; set; }
        public object EventId { get; set; }
    }

    [Fact]
    public void EventsReachCatchAllListenersAndMatchingTypedOnes()
    {
        var controller = new EventSubjectController<TestEvent>();
        var heard = new List<string>();
        // The untyped listener hears every event; the typed one hears only events whose
        // TypeSubject is ItemsContext and whose EventId is 1.
        controller.AddOnEventListener(e => heard.Add("all " + e.EventId));
        controller.AddOnEventListener<ItemsContext>(1, e => heard.Add("typed " + e.EventId));

        controller.Invoke(new TestEvent { TypeSubject = typeof(ItemsContext), EventId = 1 });
        controller.Invoke(new TestEvent { TypeSubject = typeof(ItemsContext), EventId = 2 });
        controller.Invoke(new TestEvent { TypeSubject = typeof(string), EventId = 1 });

        // Listeners run in registration order for each event, and each event is handled fully
        // before the next one.
        Assert.Equal(new[] { "all 1", "typed 1", "all 2", "all 1" }, heard);
        // An event with no TypeSubject makes Invoke throw a plain Exception.
        Assert.Throws<Exception>(() => controller.Invoke(new TestEvent { EventId = 1 }));
    }
}
