namespace BeldaRel.Interfaces
{
    /// <summary>What changed in the team cart.</summary>
    public enum CartEventType
    {
        AddAsset,
        RemoveAsset,
        EmptyCart,
    }
}
