namespace Entities.Helper
{
    /// <summary>
    /// Describes the side of which a resize handler should de drawn, or which side of an item should be modified
    /// when changed
    /// </summary>
    public enum ResizeHandlerSide : int
    {
        /// <summary>
        /// Both means the item is changed on both sides at once.
        /// </summary>
        Left    = 0,
        Right   = 1,
        Both    = 2,
    }
}
