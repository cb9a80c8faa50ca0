namespace EntityTypes
{
    /// <summary>
    /// Which side of a Transform was set last and still has to be synced. Transform keeps them in
    /// a BitVector32 whose indexer takes a bit mask, so every value is a distinct single bit.
    /// </summary>
    public enum TransformDirtyState
    {
        Position = 1 << 0,
        Rotation = 1 << 1,
        LocalPosition = 1 << 2,
        LocalRotation = 1 << 3,
    }
}
