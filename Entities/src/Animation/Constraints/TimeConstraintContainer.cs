/*
 * Pairs a constraint with time-valued curves. It can be built empty or around a given constraint,
 * Deserialize rebuilds the curves, and Copy builds a fresh container with a copied constraint.
 */
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using MessagePack;
using def = EntityTypes;

namespace Entities.Animation.Constraints
{
    [MessagePackObject]
    public class TimeConstraintContainer : TypedConstraintContainer<
        def.Time,
        TimeCurve,
        TimeCurveCollection>
    {
        public TimeConstraintContainer() 
        {
        }

        /// <summary>
        /// Stores the given constraint as is; only Copy duplicates it.
        /// </summary>
        public TimeConstraintContainer(BaseConstraint constraint)
        {
            this.constraint = constraint;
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
            var copy = new TimeConstraintContainer() {constraint = constraint.Copy()};
            copy.xCurves.CopyCurves(xCurves);
            return copy;
        }
        #endregion

    }
}
