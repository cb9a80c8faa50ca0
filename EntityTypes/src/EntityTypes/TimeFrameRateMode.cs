namespace EntityTypes
{
    /// <summary>
    /// The value of each preset is its index in TimeFrameRate's rate table (60, 100, 120, 200, 30,
    /// 25, 24, 23.98, 29.97, 50, 59.94, 1000 fps), so the order must follow that table; CUSTOM comes
    /// last and is never used as an index. Stored by number in MessagePack.
    /// </summary>
    public enum TimeFrameRateMode
    {
        FRAMES60,
        FRAMES100,
        FRAMES120,
        FRAMES200,
        FRAMES30,
        PAL25,
        CINEMA24,
        FRAMES23_98,
        FRAMES29_97,
        FRAMES50,
        FRAMES59_94,
        FRAMES1000,
        CUSTOM,

        // Names callers use for a fixed 100 fps rate and for rates they pass themselves.
        Fixed100 = FRAMES100,
        FPS = CUSTOM,
        EntityFPS = CUSTOM,
        TimeCode = CUSTOM,
    }
}
