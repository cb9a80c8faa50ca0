namespace Entities.Components.Physics
{
    public enum ColliderLayer
    {
        NONE = 0,
        STATIC = 1,
        CHARACTER = 2,
        ALL = STATIC|CHARACTER
        //more layers may be added as they are defined.
    }
}
