using System.Numerics;
using EntityTypes;
using Entities.Animation.Curves;
using Entities.Animation.Actions.LiveActions;

namespace Entities.Components.Animation.IK
{
    //Orientation constraint that produces output used by a limit as an input
    public interface IOrientationConstraint
    {
        /// <summary>
        /// The returned orientation is fed to a rotation limit as its input.
        /// </summary>
        Quaternion TargetOrientation();
    } 
    
    //Position limit that can restrict the target position
    public interface IPositionLimit
    {
        /// <summary>
        /// Returns the position clamped to the limit; a position already inside should come back
        /// unchanged.
        /// </summary>
        Vector3 ApplyLimit(Vector3 position);
    } 
    
    //Rotation constraint that can restrict the target rotation
    public interface IRotationLimit
    {
        /// <summary>
        /// Works in local space; ApplyLimitToTransfrom applies the limit to the transform directly
        /// instead.
        /// </summary>
        Quaternion ApplyLimitLocal(Quaternion quaternion);
        void ApplyLimitToTransfrom();
        void Reset();
    } 
    //the input to the kinematic model can match one of these modes.
     public enum KinematicModelInput
    {
        /// <summary>
        /// The TRANSIT values mark a blend between rig and skeleton, in the direction their names
        /// give.
        /// </summary>
        CONTROL_RIG,
        BASE_SKELETON,
        TRANSIT_RIG_TO_SKEL,
        TRANSIT_SKEL_TO_RIG,
    }
}
