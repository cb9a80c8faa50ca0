namespace Jalvorix.MotionEngine.WorldView;

/// <summary>
/// Any item source, whatever its item type; views hold their sources under this type.
/// </summary>
public interface IItemSource { }

/// <summary>
/// Represents an item source that provides items of a specific type.
/// </summary>
/// <typeparam name="TItemType">The type of items provided by the item source.</typeparam>
public interface IItemSource<out TItemType> : IItemSource {
    /// <summary>
    /// Retrieves all items from the item source.
    /// </summary>
    /// <returns>An enumerable collection of items.</returns>
    IEnumerable<TItemType> GetItems();
}
