using System.Collections;

namespace Jalvorix.MotionEngine.WorldView;

/// <summary>
/// Represents a view of the world that can be used to access items from different sources.
/// </summary>
/// <remarks>
/// The WorldView class provides methods to add item sources, remove item sources, and retrieve items of a specific type
/// from the sources.
/// </remarks>
public class WorldView : IWorldView {
    // ReSharper disable once InconsistentNaming
    private readonly HashSet<IItemSource> _itemSources = new();

    // ReSharper disable once InconsistentNaming
    private readonly Dictionary<Type, List<Object>> _filters = new();

    /// <summary>
    /// Represents a view of the world that can be used to access items from different sources.
    /// </summary>
    public WorldView() { }

    /// <summary>
    /// Represents a view of the world that can be used to access items from different sources.
    /// </summary>
    /// <remarks>
    /// The WorldView class implements the <see cref="IWorldView"/> interface and provides a way to access and query
    /// items from multiple item sources.
    /// </remarks>
    public WorldView(
        IEnumerable<IItemSource> sourceEnumerator) {
        ArgumentNullException.ThrowIfNull(sourceEnumerator);

        AddSources(sourceEnumerator);
    }

    /// <summary>
    /// Represents a view of the world that can be used to access items from different sources.
    /// </summary>
    /// <remarks>
    /// The WorldView class implements the <see cref="IWorldView"/> interface and provides a way to access items from different sources.
    /// </remarks>
    public WorldView(params IItemSource[] sources) {
        ArgumentNullException.ThrowIfNull(sources);

        AddSources(sources);
    }

    /// <summary>
    /// Adds an item source to the world view.
    /// </summary>
    /// <param name="source">The item source to add.</param>
    /// <exception cref="ArgumentNullException">Thrown when the source parameter is null.</exception>
    public void AddSource(
        IItemSource source) {
        ArgumentNullException.ThrowIfNull(source);

        // The set ignores a source that is already present, so adding the same source twice does
        // not duplicate its items.
        _itemSources.Add(source);
    }

    /// <summary>
    /// Adds item sources to the world view.
    /// </summary>
    /// <param name="slices">The item sources to add.</param>
    /// <exception cref="ArgumentNullException">Thrown when the specified item sources are null.</exception>
    /// <exception cref="NullReferenceException">Thrown when an item source is null.</exception>
    public void AddSources(
        IEnumerable<IItemSource> slices) {
        ArgumentNullException.ThrowIfNull(slices);

        foreach (var slice in slices) {
            if (slice == null) {
                // Sources before the null one remain added; the method does not roll back.
                throw new NullReferenceException("ItemSource cannot be null");
            }

            _itemSources.Add(slice);
        }
    }

    /// <summary>
    /// Removes the specified item source from the world view.
    /// </summary>
    /// <param name="source">The item source to be removed.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when the 'source' parameter is null.
    /// </exception>
    public void RemoveSource(
        IItemSource source) {
        ArgumentNullException.ThrowIfNull(source);

        _itemSources.Remove(source);
    }

    /// <summary>
    /// Retrieves all item sources in the current world view.
    /// </summary>
    /// <returns>
    /// An enumerable collection of item sources.
    /// </returns>
    public IEnumerable<IItemSource> GetSources() {
        // Returns a snapshot, so callers can enumerate it while sources are added or removed.
        return new List<IItemSource>(_itemSources);
    }

    /// <summary>
    /// Retrieves an enumerable collection of items of the specified type from the world view.
    /// </summary>
    /// <typeparam name="TItemType">The type of items to retrieve.</typeparam>
    /// <returns>An enumerable collection of items.</returns>
    public IEnumerable<TItemType> GetItems<TItemType>() {
        // Results are gathered eagerly into a new list, so each source's GetItems is enumerated
        // once per call. Order follows set enumeration order.
        var items = new List<TItemType>();

        foreach (var source in _itemSources) {
            // IItemSource is covariant, so a source of a derived item type also matches here and
            // contributes its items to a query for the base type.
            if (source is not IItemSource<TItemType> typedSource) {
                continue;
            }

            var sourceItems = typedSource.GetItems();
            // Filters are keyed by the exact query type. A filter attached for a base type applies
            // whenever that base type is queried, including to items from derived-type sources.
            // With no filter list for the type, every item passes unfiltered.
            if (_filters.TryGetValue(typeof(TItemType), out var filters) && filters is not null) {
                foreach (var item in sourceItems) {
                    var passesAllFilters = true;
                    // The cast holds because AttachItemFilter stores only Func<TItemType, Boolean>
                    // under typeof(TItemType).
                    foreach (Func<TItemType, Boolean> filter in filters) {
                        // An item is kept only if every filter returns true; checking stops at the
                        // first false.
                        if (filter(item)) continue;
                        passesAllFilters = false;
                        break;
                    }

                    if (passesAllFilters) {
                        items.Add(item);
                    }
                }
            }
            else {
                items.AddRange(sourceItems);
            }
        }

        return items;
    }

    /// <summary>
    /// Adds an item to the first item source of the item's type in the world view.
    /// </summary>
    /// <typeparam name="T">The type of the item.</typeparam>
    /// <param name="item">The item to be added.</param>
    /// <exception cref="NullReferenceException">Thrown when the item source is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the item source is not a writable item source.</exception>
    public void AddItemToSource<T>(T item) {
        // First throws InvalidOperationException when no source provides T, so there is no quiet
        // no-op. A writable matching source is preferred; because sources live in a HashSet, which
        // one counts as "first" follows set enumeration order, not the order sources were added.
        var source = (_itemSources.FirstOrDefault(s => s is IItemSource<T> and IWritableItemsSource<T>) ??
                      _itemSources.First(s => s is IItemSource<T>)) as IItemSource<T> ??
                     throw new
                         // ReSharper disable once NotResolvedInText
                         NullReferenceException("Item source of type " + typeof(T).Name + " is null");

        if (source is not IWritableItemsSource<T> writableItemsSource) {
            throw new InvalidOperationException("Item source is not IWritableItemsSource");
        }

        writableItemsSource.AddItem(item);
    }

    /// <summary>
    /// Attaches a filter to the specified type of item in the world view.
    /// </summary>
    /// <typeparam name="TItemType">The type of item to attach the filter to.</typeparam>
    /// <param name="filter">The filter function to be attached.</param>
    /// <exception cref="ArgumentNullException">Thrown if the filter parameter is null.</exception>
    public void AttachItemFilter<TItemType>(
        Func<TItemType, Boolean> filter) {
        ArgumentNullException.ThrowIfNull(filter);

        var key = typeof(TItemType);

        if (!_filters.TryGetValue(key, out var value) || value is null) {
            // The list is created on the first filter for a type; filters for one type accumulate
            // and are never replaced.
            _filters[key] = [];
        }

        _filters[key].Add(filter);
    }
}
