namespace EntityTypes
{
    /// <summary>
    /// An item of a sorted list that a binary search compares by one byte value, such as a sensor
    /// address.
    /// </summary>
    public interface IByteSearchable
    {
        byte GetSearchableValue();
    }
}
