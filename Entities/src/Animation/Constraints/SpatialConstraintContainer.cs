using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using MessagePack;
using def = EntityTypes;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Constraint container whose curves hold Vector3 values.
    /// </summary>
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
            // Copies only the constraint; curves are not carried over to the new container.
            return new SpatialConstraintContainer() {constraint = constraint.Copy()};
        }
        #endregion

    }
}
