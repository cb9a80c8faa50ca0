using System;
using System.Collections.Generic;
using System.Linq;
using Entities.Abstractions.Events;
using Entities.Abstractions.Generics;

namespace Program.Tests.EntitiesAbstractions;

public class EventCollectionTests
{
    /// <summary>
    /// Each event is logged as a short mark, so one list can check the order and indices of every
    /// event together.
    /// </summary>
    private static List<string> Record<T>(EventList<T> list)
    {
        var log = new List<string>();
        list.onItemAdded += (_, item) => log.Add($"+{item}");
        list.onItemRemoved += (_, item) => log.Add($"-{item}");
        list.onObjectAddedAt += (_, e) => log.Add($"+{e.value}@{e.index}");
        list.onObjectRemovedAt += (_, e) => log.Add($"-{e.value}@{e.index}");
        list.onObjectMoved += (_, e) => log.Add($"{e.value}:{e.previousIndex}>{e.nextIndex}");
        list.onMultipleItemSyncing += (_, syncing) => log.Add(syncing ? "[" : "]");
        return log;
    }

    [Fact]
    public void EventList_RaisesAddRemoveAndMoveWithIndices()
    {
        var list = new EventList<string>();
        var log = Record(list);

        list.Add("a");
        list.Insert(0, "b");
        list.MoveObject(0, 1);
        Assert.False(list.Remove("zz"));
        Assert.True(list.Remove("b"));

        // A single change raises the plain event first, then the indexed one. Moving raises only
        // the move event, and "b" is reported removed at its new index 1. Removing a missing item
        // raises nothing.
        Assert.Equal(new[] { "+a", "+a@0", "+b", "+b@0", "b:0>1", "-b", "-b@1" }, log);
        Assert.Equal(new[] { "a" }, list);
    }

    [Fact]
    public void EventList_BulkChangesAreWrappedInSyncingSignal()
    {
        var list = new EventList<int>(new[] { 1, 2 });
        var log = Record(list);

        list.AddRange(new[] { 3 });
        list.RemoveAll(x => x % 2 == 1);
        list.Clear();

        // Every bulk call is bracketed by "[" and "]", even when it touches one item. RemoveAll
        // reports indices as they stand at each removal: 3 started at index 2 but is reported at 1
        // because 1 was removed first.
        Assert.Equal(new[] { "[", "+3", "+3@2", "]", "[", "-1", "-1@0", "-3", "-3@1", "]", "[", "-2", "-2@0", "]" }, log);
    }

    [Fact]
    public void EventList_RaisesEventsThroughItsInterfaces()
    {
        var list = new EventList<int>();
        var log = Record(list);

        ((IList<int>)list).Add(1);
        ((ICollection<int>)list).Remove(1);
        ((IEventList)list).Add(2);
        ((IEventList)list).RemoveAt(0);
        IReadOnlyEventList<int> readOnly = list;
        list.Add(5);

        // Changes made through IList, ICollection and IEventList raise the same events as direct
        // calls.
        Assert.Equal(new[] { "+1", "+1@0", "-1", "-1@0", "+2", "+2@0", "-2", "-2@0", "+5", "+5@0" }, log);
        Assert.Equal(5, readOnly[0]);
        Assert.Equal(5, ((IReadOnlyEventList)readOnly)[0]);
        Assert.Equal(typeof(int), ((IEventCollection)list).GetDataType());
        // The non-generic interface casts each item, so a value of the wrong type throws instead
        // of being stored.
        Assert.Throws<InvalidCastException>(() => ((IEventList)list).Add("text"));
    }

    [Fact]
    public void EventStack_ReportsOneBasedIndices_AndRemovePopsDownToTheItem()
    {
        var stack = new EventStack<string>();
        var log = new List<string>();
        stack.onObjectAddedAt += (_, e) => log.Add($"+{e.value}@{e.index}");
        stack.onObjectRemovedAt += (_, e) => log.Add($"-{e.value}@{e.index}");
        stack.onMultipleItemSyncing += (_, s) => log.Add(s ? "[" : "]");

        ((ICollection<string>)stack).Add("a");
        stack.AddRange(new[] { "b", "c" });
        Assert.True(stack.Remove("b"));
        Assert.False(stack.Remove("x"));

        // Stack indices are one-based positions from the bottom. Removing "b" pops "c" and then
        // "b" inside one bracket. A missing item leaves the stack untouched.
        Assert.Equal(new[] { "+a@1", "[", "+b@2", "+c@3", "]", "[", "-c@3", "-b@2", "]" }, log);
        Assert.Equal(new[] { "a" }, stack);
    }

    [Fact]
    public void EventDictionary_SetterAddsNewKeys_ChangesExistingOnes_AndRemovesQuietlyWhenMissing()
    {
        var dictionary = new EventDictionary<string, int>();
        var log = new List<string>();
        dictionary.onKeyValuePairAdded += (_, p) => log.Add($"+{p.Key}={p.Value}");
        dictionary.onKeyValuePairRemoved += (_, p) => log.Add($"-{p.Key}={p.Value}");
        dictionary.onValueChanged += (_, k) => log.Add($"~{k}");

        dictionary["a"] = 1;
        dictionary["a"] = 2;
        dictionary.Add("b", 3);
        dictionary.Remove("missing");
        Assert.False(((ICollection<string>)dictionary).Remove("missing"));
        Assert.Throws<ArgumentException>(() => dictionary.Add("b", 4));
        // A bare key carries no value, so adding one through ICollection is refused.
        Assert.Throws<NotSupportedException>(() => ((ICollection<string>)dictionary).Add("c"));
        Assert.Throws<KeyNotFoundException>(() => dictionary["c"]);
        dictionary.Clear();

        // Overwriting a key raises only a value change, and removing a missing key raises nothing.
        // Clear reports each pair with its current value (a=2).
        Assert.Equal(new[] { "+a=1", "~a", "+b=3", "-a=2", "-b=3" }, log);
        Assert.Empty(dictionary.Keys);
    }

    [Fact]
    public void CyclicSimpleQueue_OverwritesOldestWhenFixed_AndGrowsWhenDynamic()
    {
        var ring = new CyclicSimpleQueue<int>(3);
        for (var i = 1; i <= 4; i++) ring.Add(i);
        Assert.Equal(3, ring.GetCount());
        // The fixed ring holds 3 items, so the fourth add drops 1.
        Assert.Equal(new[] { 2, 3, 4 }, Enumerable.Range(0, 3).Select(ring.GetByIndex));
        Assert.Equal(2, ring.PopFirst());
        Assert.Equal(3, ring.GetFirst());
        Assert.Equal(4, ring.GetLast());

        // The dynamic ring starts at 4 slots and grows to keep all 10 items in insertion order.
        var growing = new CyclicSimpleQueue<int>(4, true);
        for (var i = 0; i < 10; i++) growing.Add(i);
        Assert.Equal(10, growing.GetCount());
        Assert.Equal(Enumerable.Range(0, 10), Enumerable.Range(0, 10).Select(growing.GetByIndex));
    }
}
