/*
 * Holds one shared constant, G, as a static readonly float.
 */
namespace Entities.Helper
{
    public static class Physics
    {
        public static readonly float G = 9.80665f;
    }
}
