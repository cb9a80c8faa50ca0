namespace Entities.Connection
{
    /// <summary>
    /// We have multiple different types 
    /// of objects that might have properties.
    /// This improves traceability.
    /// </summary>
    public enum PropertyChangeObjectType
    {
        None = 0,
        EntityComponentProperty = 1,
        ActionProperty = 2,
        ClipGroup = 3,
        TakeProperty = 4
    }
}
