/*
 * Stores items of one type in a HashSet, so duplicates are ignored by equality, and hands out
 * copies when read.
 */
using Jalvorix.MotionEngine.WorldView;

namespace Jalvorix.MotionEngine.MotionEngine;

public sealed class ItemSource<TItemType> : IWritableItemsSource<TItemType>
{
    private readonly HashSet<TItemType> _items = [];
    
    public ItemSource() { }
    public ItemSource(params TItemType[] items)
    {
        AddItems(items);
    }
    public ItemSource(IEnumerable<TItemType> enumerableItems)
    {
        AddItems(enumerableItems);
    }
    
    private void AddItems(IEnumerable<TItemType> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        foreach (var item in items)
        {
            // The constructors reject null items with NullReferenceException, while Append and
            // Remove throw ArgumentNullException.
            if (item == null) { throw new NullReferenceException("Item cannot be null"); }
            _items.Add(item);
        }
    }
    
    public void AddItem(TItemType item)
    {
        _items.Add(item);
    }
    
    public IEnumerable<TItemType> GetItems()
    {
        // Returns a new copy, so callers may remove from the source while enumerating the result,
        // as MotionEngineWorld.DeleteAnimationClip does.
        return [.._items];
    }
    
    public int Count => _items.Count;

    public void Append(TItemType item)
    {
        ArgumentNullException.ThrowIfNull(item);
        
        _items.Add(item);
    }
    
    public bool Remove(TItemType item) {
        ArgumentNullException.ThrowIfNull(item);
        
        return _items.Remove(item);
    }
    
    public bool Contains(TItemType item) {
        return _items.Contains(item);
    }
}
