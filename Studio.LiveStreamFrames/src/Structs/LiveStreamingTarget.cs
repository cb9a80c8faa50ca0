namespace Studio.LiveStreamFrames.Structs
{
    /// <summary>
    /// The applications a live stream can be sent to. StudioFrameStreamer keeps one set of
    /// endpoints per target; StudioRuntimes' LiveStreamingHelper lists what data each target reads.
    /// </summary>
    public enum LiveStreamingTarget
    {
        Blender,
        Cinema4D,
        GenericUdp,
        iClone7,
        MotionBuilder,
        Maya,
        Max3dStudio,
        Unity,
        Unreal5,
        SimpleUdp,
        GodotEngine,
        GameMaker,
    }
}
