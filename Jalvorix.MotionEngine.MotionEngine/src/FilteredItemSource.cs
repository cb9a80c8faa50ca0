/*
 * Exposes the items of one type from a world view that pass a predicate; nothing is cached, so
 * each GetItems call lazily filters the view's current items.
 */
using Jalvorix.MotionEngine.WorldView;

namespace Jalvorix.MotionEngine.MotionEngine;

public class FilteredItemSource<TItemType>(IWorldView source, Func<TItemType, bool> filter) : IItemSource<TItemType>
{
    private readonly IWorldView _source = source ?? throw new ArgumentNullException(nameof(source));
    private readonly Func<TItemType, bool> _filter = filter ?? throw new ArgumentNullException(nameof(filter));
    
    public IEnumerable<TItemType> GetItems()
    {
        return _source.GetItems<TItemType>().Where(_filter);
    }
}
