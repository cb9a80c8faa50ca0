namespace EntityTypes.LiveInputFrames
{
    /// <summary>
    /// Sub entity Enum<br/>
    /// This enum corresponds to the EntitySubName enum in the C# Engine
    /// </summary>
    public enum EntitySubName
    {
        /// <summary>
        /// Positions matter: SmartsuitPro must stay 5 and Smartglove 7, so the Debug placeholders
        /// keep those slots filled.
        /// </summary>
        Debug_0,
        Debug_1,
        Debug_2,
        Debug_3,
        Debug_4,
        SmartsuitPro,
        Debug_6,
        Smartglove,
        CoilPro,
        HydraTracker,
        Unknown,
    }
}
