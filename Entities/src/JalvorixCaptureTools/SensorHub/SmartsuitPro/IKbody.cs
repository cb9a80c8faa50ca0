/*
 * Builds a left and a right leg chain from a humanoid's upper leg, lower leg and foot transforms,
 * with the same hinge axis (0,0,-1) for both and the right leg marked as flipped. Limp keeps
 * references to the three transforms plus that hinge axis and flag, and KinematicStatic reads them
 * to solve and measure the leg. GetLegTwistAngles simply asks KinematicStatic.TwistAngle for each
 * leg.
 */
using System.Numerics;
using Entities.Components;
using Entities.Components.Reference;
using EntityTypes.Animation;
using EntityMathematics.Extensions;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    public class IKbody
    {
        public Limp LeftLeg { get; private set; }
        public Limp RightLeg { get; private set; }

        public IKbody(HumanoidComponent humanoidComponent)
        {
            // The axis is stored in each Limp and mapped through the lower bone's transform by
            // Limp.Axis when it is used.
            Vector3 hingeRotationAxis = new Vector3(0, 0, -1);
            LeftLeg = new Limp(humanoidComponent.GetBoneEntity(HumanBodyBone.LeftUpperLeg).transform, 
                humanoidComponent.GetBoneEntity(HumanBodyBone.LeftLowerLeg).transform,
                humanoidComponent.GetBoneEntity(HumanBodyBone.LeftFoot).transform,
                hingeRotationAxis, false);
            // The right leg passes true for the flip flag, so KinematicStatic negates its hinge
            // axis in TwistAngle and its bend axis and hip angle in RePose, mirroring the left-leg
            // math.
            RightLeg = new Limp(humanoidComponent.GetBoneEntity(HumanBodyBone.RightUpperLeg).transform, 
                humanoidComponent.GetBoneEntity(HumanBodyBone.RightLowerLeg).transform,
                humanoidComponent.GetBoneEntity(HumanBodyBone.RightFoot).transform,
                hingeRotationAxis, true);
        }

        /// <summary>
        /// Both values are in degrees, computed independently per leg from the current transform
        /// positions.
        /// </summary>
        public void GetLegTwistAngles(out float leftTwist, out float rightTwist)
        {
            leftTwist = KinematicStatic.TwistAngle(this.LeftLeg);
            rightTwist = KinematicStatic.TwistAngle(this.RightLeg);
        }
    }

    public class Limp
    {
        /// <summary>
        /// Each joint is wrapped in a ComponentReference, and the lowercase properties read
        /// .component on every access instead of caching the transform.
        /// </summary>
        public ComponentReference<TransformComponent> Upper { get; private set; }
        public TransformComponent upper => Upper.component;
        public ComponentReference<TransformComponent> Lower {get; private set; }
        public TransformComponent lower => Lower.component;
        public ComponentReference<TransformComponent> End { get; private set; }
        public TransformComponent end => End.component;

        public Vector3 defaultaxis;
        public bool flipAxis { get; private set; }

        /// <summary>
        /// Maps defaultaxis through the lower bone's TransformVector and normalizes the result in
        /// place; if NormalizeSafe reports failure, for example on a zero-length result, the
        /// unmapped defaultaxis is returned.
        /// </summary>
        public Vector3 Axis()
        {
            var axis = lower.TransformVector(defaultaxis);
            if (!axis.NormalizeSafe())
            {
                return defaultaxis;
            }
            return axis;
        }
        
        public Limp(TransformComponent _upper, TransformComponent _lower, TransformComponent _end, Vector3 _hingeaxis, bool _flipped = false)
        {
            Upper = new ComponentReference<TransformComponent> { BaseComponent = _upper};
            Lower = new ComponentReference<TransformComponent> { BaseComponent = _lower};
            End = new ComponentReference<TransformComponent> { BaseComponent = _end};
            defaultaxis = _hingeaxis;
            flipAxis = _flipped;
        }

        public override string ToString()
        {
            return $"Limp: U:{Upper}, L:{Lower}, E:{End}, DA: {defaultaxis}, fa: {flipAxis}";
        }
    }
}
