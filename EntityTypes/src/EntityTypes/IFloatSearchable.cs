namespace EntityTypes
{
    /// <summary>
    /// An item of a sorted list that a binary search compares by one float value.
    /// </summary>
    public interface IFloatSearchable
    {
        float GetSearchableValue();
    }
}
