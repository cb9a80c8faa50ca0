/*
 * Lists three shadow modes with explicit values zero to two.
 */
namespace Entities.Components
{
    public enum ShadowType
    {
        NO_SHADOWS = 0,
        HARD_SHADOWS = 1,
        SOFT_SHADOWS = 2
    }
}
