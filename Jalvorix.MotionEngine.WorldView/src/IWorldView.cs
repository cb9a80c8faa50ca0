namespace Jalvorix.MotionEngine.WorldView;

/// <summary>
/// Represents a view of the world that can retrieve items of a specific type from a collection of sources.
/// </summary>
public interface IWorldView {
    /// <summary>
    /// Retrieves all item sources.
    /// </summary>
    /// <returns>
    /// An enumerable collection of <see cref="IItemSource"/> containing all item sources.
    /// </returns>
    IEnumerable<IItemSource> GetSources();

    /// <summary>
    /// Retrieves all items of the specified type <typeparamref name="TItems"/> from the world view.
    /// </summary>
    /// <typeparam name="TItems">The type of items to retrieve.</typeparam>
    /// <returns>An enumerable collection of items of type <typeparamref name="TItems"/>.</returns>
    IEnumerable<TItems> GetItems<TItems>();

    /// <summary>
    /// Adds an item to the first item source of the item's type in the world view.
    /// </summary>
    /// <typeparam name="T">The type of the item.</typeparam>
    /// <param name="item">The item to add.</param>
    void AddItemToSource<T>(T item);
}
