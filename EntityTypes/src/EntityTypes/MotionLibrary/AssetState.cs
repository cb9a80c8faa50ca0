namespace EntityTypes.MotionLibrary
{
    /// <summary> An enum that represents the storefront options. </summary>
    public enum AssetState
    {
        /// <summary> The motion clip is in the store, but hasn't been selected (default state). </summary>
        Available,

        /// <summary> The motion clip is in the cart, the user has selected it. </summary>
        InCart,

        /// <summary> The motion clip has been purchashed, hasn't been downloaded or applied. </summary>
        Purchased,

        /// <summary> The state cannot be told, as when there is no purchase controller. </summary>
        Unknown,

        /// <summary> The name callers use for InCart. </summary>
        Added = InCart,
    }
}
