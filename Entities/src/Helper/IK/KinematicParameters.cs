/*
 * Settings for the IK solver, exposed to the editor under display labels and serialized with
 * MessagePack. The true flag on MessagePackObject uses member names as keys, so renaming a field
 * changes the stored data. The defaults are 25 FABRIK iterations at a 0.001 tolerance, 0 CCD
 * iterations at a 0.02 tolerance, rotation limits off, and spine smoothing, pre-aim and stiffness
 * on.
 */
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Helper.IK
{
    [MessagePackObject(true)]
    public class KinematicParameters
    {
        [ExposedProperty("Maximum FABRIK Iterations")]
        public int MaximumFabrikIterations = 25;

        [ExposedProperty("FABRIK Error Tolerance")]
        public float FabrikErrorTolerance = 0.001f;

        [ExposedProperty("Maximum CCD Iterations")]
        public int MaximumCCDIterations = 0;

        [ExposedProperty("CCD Error Tolerance")]
        public float CCDErrorTolerance = 0.02f;

        [ExposedProperty("Use Rotation Limits")]
        public bool UseRotationLimits = false;

        [ExposedProperty("SmoothOut Spine")]
        public bool SmoothOutSpine = true;

        [ExposedProperty("Do PreAim")]
        public bool doPreAim = true;

        [ExposedProperty("Do Stiffness")]
        public bool doJointStiffness = true;
        [ExposedProperty("Debug Break")]
        public int DebugBreakStep = -1;
    }
}
