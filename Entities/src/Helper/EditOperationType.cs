namespace Entities.Helper
{
    public enum EditOperationType
    {
        /// <summary>
        /// The numbering starts at 1, so a zero value is not a valid operation.
        /// </summary>
        Add = 1, 
        Remove = 2, 
        Move = 3,
        MoveRange = 4,

        // Other names callers use for the operations above.
        AddKey = Add,
        RemoveKey = Remove,
        MoveKey = Move
    }
}
