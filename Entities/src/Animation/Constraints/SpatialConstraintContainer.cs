/*
 * Pairs a constraint with Vector3 spatial curves. Deserialize rebuilds the curve collection, and
 * Copy builds a fresh container around a copied constraint.
 */
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using MessagePack;
using def = EntityTypes;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Animation.Constraints
{
    [MessagePackObject]
    public class SpatialConstraintContainer : TypedConstraintContainer<
        Vector3,
        SpatialCurve,
        SpatialCurveCollection>
    {
        public SpatialConstraintContainer() 
        {
        }

        #region EntitySerialization
        public override void Deserialize(Persistence.IWorld.IWorldOfEntities world)
        {
            curves.Deserialize();
        }
        #endregion

        #region CopyInterface

        public override ConstraintContainer Copy()
        {
            // Copies the constraint and the AnimX curves; the legacy curves are not carried over.
            var copy = new SpatialConstraintContainer() {constraint = constraint.Copy()};
            copy.xCurves.CopyCurves(xCurves);
            return copy;
        }
        #endregion

    }
}
