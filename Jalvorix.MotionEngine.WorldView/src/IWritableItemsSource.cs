namespace Jalvorix.MotionEngine.WorldView;

/// <summary>
/// Represents an item source that allows adding items of a specific type.
/// </summary>
/// <typeparam name="TItemType">The type of items in the source.</typeparam>
public interface IWritableItemsSource<TItemType> : IItemSource<TItemType>, IItemSource {
    /// <summary>
    /// Adds an item to the item source.
    /// </summary>
    /// <param name="item">The item to be added.</param>
    void AddItem(TItemType item);
}
