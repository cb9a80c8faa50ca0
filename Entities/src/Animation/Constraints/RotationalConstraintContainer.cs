using System.Numerics;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Curves.RotationalCurves;
using Entities.Abstractions;
using Entities.Persistence.IWorld;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Holds a single constraint together with rotation curves of Quaternion values.
    /// </summary>
    [MessagePack.MessagePackObject(false)]
    public class RotationalConstraintContainer : TypedConstraintContainer<Quaternion, RotationalCurve, RotationalCurveCollection>
    {
        public RotationalConstraintContainer() : base() { }

        public override void Deserialize(IWorldOfEntities world)
        {
            // Only the curves are restored; the world parameter is not used here.
            curves.Deserialize();
        }

        public override ConstraintContainer Copy()
        {
            // The copy gets a copied constraint and copies of the AnimX curves; the legacy curves
            // keep the defaults set by the constructor.
            var copy = new RotationalConstraintContainer() { constraint = constraint.Copy() };
            copy.xCurves.CopyCurves(xCurves);
            return copy;
        }
    }
}
