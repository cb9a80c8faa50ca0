namespace StudioRuntimes
{
    /// <summary>
    /// Kind of a scene element as the Studio scene tells them apart (see StudioSceneHelper).
    /// </summary>
    public enum SceneElementType
    {
        NONE,
        ACTOR,
        CHARACTER,
        GENERIC_ENTITY,
        COIL_PRO,
        CLIP,
        FOLDER,
        LIVE_INPUT
    }
}
