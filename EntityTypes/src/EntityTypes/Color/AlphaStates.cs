/*
 * Alpha levels for fully opaque, half transparent and fully transparent.
 */
namespace EntityTypes.Color
{
    public static class AlphaStates
    {
        public const float SHOWN = 1.0f;
        public const float GHOST = 0.5f;
        public const float HIDDEN = 0.0f;
    }
}
