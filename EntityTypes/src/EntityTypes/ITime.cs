namespace EntityTypes
{
    /// <summary>
    /// A point or span in time, whatever its storage (float seconds in Time, picosecond ticks in
    /// TimeLong). Ticks are 1e-12 s in both, so values convert between them through GetTicks.
    /// </summary>
    public interface ITime
    {
        float GetSeconds();
        double GetSecondsDouble();
        long GetTicks();
    }
}
