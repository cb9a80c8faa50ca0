namespace Entities.Components.Locomotion
{
    /// <summary>
    /// Phase of one foot in the gait cycle, as NewTWoGaitPhaseDetector tracks it.
    /// </summary>
    public enum GaitPhase
    {
        Idle,
        HeelStrike,
        ToeStrike,
        Stance,
        HeelOff,
        ToeOff,
        Swing,
        Slide,
        Kick
    }
}
