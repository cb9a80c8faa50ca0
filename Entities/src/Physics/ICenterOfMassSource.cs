/*
 * Declares a single query returning a center of mass vector.
 */
using System.Numerics;

namespace Entities.Physics
{
    public interface ICenterOfMassSource
    {
        Vector3 GetCenterOfMass();
    }
}
