/*
 * Selects how a volume is drawn; each value has a Description attribute for display.
 */
using System.ComponentModel;

namespace Entities.Helper
{
    using System.Numerics;

    public enum VolumeDrawType
    {
        [Description("Spheres")]
        SPHERES = 0,
        [Description("Cubes")]
        CUBES = 1,
        [Description("Grid")]
        GRID = 2,
    }
}
