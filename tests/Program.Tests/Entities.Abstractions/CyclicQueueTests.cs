using Entities.Abstractions.Generics;
using EntityTypes;

namespace Program.Tests.EntitiesAbstractions;

public class CyclicQueueTests
{
    /// <summary>
    /// Frame copies by value, so the queue can fill its own pooled slots without keeping the
    /// caller's instance.
    /// </summary>
    private class Frame : ICopyable
    {
        public int value;
        public void CopyFrom(ICopyable copyable) => value = ((Frame)copyable).value;
    }

    [Fact]
    public void CyclicQueue_KeepsNewestItems_AndCopiesIntoPooledSlots()
    {
        var queue = new CyclicQueue<Frame>(3);
        var source = new Frame();
        for (var i = 1; i <= 4; i++)
        {
            source.value = i;
            queue.AddCopy(source);
        }

        Assert.Equal(3, queue.GetCount());
        Assert.Equal(2, queue.GetFirst().value);
        Assert.Equal(3, queue.GetByIndex(1).value);
        Assert.Equal(4, queue.GetLast().value);
        // AddCopy stores a copy in a pooled slot and never the source itself. The source is
        // changed on every loop pass.
        Assert.NotSame(source, queue.GetLast());

        var pooled = queue.GetFirst();
        var mine = new Frame { value = 9 };
        // When the queue is full, the caller's object goes in as the newest item and the evicted
        // oldest slot (value 2) comes back through ref.
        queue.AddExchange(ref mine);
        Assert.Same(pooled, mine);
        Assert.Equal(9, queue.GetLast().value);
    }

    [Fact]
    public void CyclicQueue_PopsOldestFirstAcrossTheWrap_AndTryPopFailsWhenEmpty()
    {
        var queue = new CyclicQueue<Frame>(3, false);
        for (var i = 1; i <= 5; i++) queue.Add(new Frame { value = i });

        // Five adds into a capacity of 3 overwrite 1 and 2, so popping starts at 3 and continues
        // across the wrap.
        Assert.Equal(3, queue.PopFirst().value);
        Assert.True(queue.TryPopFirst(out var frame));
        Assert.Equal(4, frame.value);
        Assert.Equal(5, queue.PopFirst().value);
        Assert.False(queue.TryPopFirst(out frame));
        Assert.Null(frame);
        Assert.False(queue.IsDataReady());
    }
}
