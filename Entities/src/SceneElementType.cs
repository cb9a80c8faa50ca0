namespace Entities
{
    /// <summary>
    /// What a scene element (ISceneElement) is to the Studio: an entity kind, a clip, a live input,
    /// a folder. NONE for anything else.
    /// </summary>
    public enum SceneElementType
    {
        NONE,
        GENERIC_ENTITY,
        ACTOR,
        CHARACTER,
        CLIP,
        LIVE_INPUT,
        FOLDER,
        COIL_PRO
    }
}
