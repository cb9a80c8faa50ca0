/*
 * Corrects the local rotation of one transform by a rotation looked up in a curve of pose keys,
 * evaluated at the transform's current local rotation. Execute resolves the target and calls the
 * static Run with enforcement as the blend. Run can keep the children's world rotations unchanged
 * while the parent turns. PoseKey and GenerateLocalPoses build curve keys from a wrong and a
 * correct pose. When Debug is set, DrawKeys draws the stored poses as wire meshes.
 */
using System;
using System.Numerics;
using Color4 = EntityTypes.Color.Color;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Components;
using Entities.Animation.Curves.RotationalCurves.RadialInterpolationCurve;
using Entities.Animation.Keys.RotationalKeys;
using EntityMathematics.Extensions;
using EntityMathematics;
using Entities.Components.Physics;

namespace Entities.Animation.Constraints
{
    public class PoseCorrectionConstraint : ComponentConstraint<TransformComponent>
    {
        [MessagePack.Key("DontAffectChildren")]
        [ExposedProperty("Don't Affect Children")]
        public bool DoNotAffectChildren = true;

        [MessagePack.Key("poseCurve")]
        public RadialInterpolationRotationalQuaternionCurve offsetCurve = new RadialInterpolationRotationalQuaternionCurve();

        [MessagePack.IgnoreMember]
        [ExposedProperty("DEBUG")]
        public bool Debug = false;

        public PoseCorrectionConstraint() { }

        [MessagePack.IgnoreMember]
        public override string FriendlyName => "Pose Correction";
        [MessagePack.IgnoreMember]
        public override int componentCount => 1;

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions? options = null)
        {
            var target = constrainedComponent.GetReferencedComponent(animatables);
            if (target != null)
            {
                if (Debug)
                {
                    DrawKeys(target);
                }
                // The blend from enforcement is passed in, and Run scales the correction by it.
                Run(target, offsetCurve, DoNotAffectChildren, enforcement);
            }
        }

        [ExposedProperty("Pose Count")]
        [MessagePack.IgnoreMember]
        public int OffsetCount => offsetCurve.keyCount;

        public static void Run(TransformComponent transform, RadialInterpolationRotationalQuaternionCurve poseCurve, bool DoNotAffectChildren, float blend = 1.0f)
        {
            if (transform == null || poseCurve == null)
            {
                return;
            }

            if (DoNotAffectChildren)
            {
                // The world rotations of the direct children are captured before the parent
                // changes, so they can be written back afterwards.
                var childRotations = new Quaternion[transform.childCount];
                for (int i = 0; i < childRotations.Length; i++)
                {
                    childRotations[i] = transform.GetChild(i).rotation;
                }

                // Slerp from identity scales the correction: blend 1 applies the evaluated
                // rotation in full, 0 applies none, and 0.5 applies half its angle, for example 20
                // degrees of a 40-degree correction.
                transform.localRotation = transform.localRotation * Quaternion.Slerp(Quaternion.Identity, poseCurve.Evaluate(transform.localRotation), blend);

                for (int i = 0; i < childRotations.Length; i++)
                {
                    // Writing the saved world rotations back undoes the parent's turn on each
                    // child, so the children keep their world orientation.
                    transform.GetChild(i).rotation = childRotations[i];
                }
            }
            else
            {
                transform.localRotation = transform.localRotation * Quaternion.Slerp(Quaternion.Identity, poseCurve.Evaluate(transform.localRotation), blend);
            }
        }

        public override void Snap(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            base.Snap(animatables);
        }

        public static RotationalQuaternionKey PoseKey(Quaternion wrongPoseLocalSpace, Quaternion correctPoseLocalSpace)
        {
            var rot1 = wrongPoseLocalSpace;
            // The key pairs the wrong pose with the delta that turns it into the correct one, so
            // wrong * delta equals correct; this matches how Run multiplies the evaluated value
            // onto the local rotation.
            var rot2 = Quaternion.Inverse(wrongPoseLocalSpace) * correctPoseLocalSpace;
            return new RotationalQuaternionKey(rot1, rot2);
        }

        // You will probably never need to use this
        public static void GenerateLocalPoses(Quaternion parentRotation, Quaternion currentRotation, Quaternion TargetRotation, out Quaternion localWrong, out Quaternion localCorrect)
        {
            var inverseParent = Quaternion.Inverse(parentRotation);
            // Multiplying by the inverse parent rotation brings both world rotations into the
            // parent's space, giving the local inputs that PoseKey expects.
            localWrong = inverseParent * currentRotation;
            localCorrect = inverseParent * TargetRotation;
        }

        public void ClearPoses()
        {
            offsetCurve.ClearKeys();
        }

        public void DrawKeys(TransformComponent transform)
        {
            // Drawing needs a MeshColliderComponent on the same entity; without one, nothing is
            // drawn.
            var mesh = transform.entity.GetComponent<MeshColliderComponent>();
            if (mesh != null)
            {
                var origin = transform.localToWorldMatrix;
                var localRot = transform.localRotation;
                var parentMatrix = transform.parent.localToWorldMatrix;

                foreach (var kvp in offsetCurve.GetSortedKeyList(localRot))
                {
                    // A key value of 0 gives 1 and is drawn green, and a value of 45 gives 0 and
                    // is drawn grey, so keys with smaller values look greener.
                    var closeToRest = Mathf.InverseLerp(45f, 0f, kvp.Key);

                    // Each pose is drawn as the current local rotation with that key's value
                    // applied, placed under the parent's world matrix.
                    var rotation = localRot * kvp.Value.value;
                    var localMatrix = NumericsExtension.ComposeMatrix(transform.localPosition, rotation, transform.localScale);
                    var drawMatrix = parentMatrix * localMatrix;
                    mesh.DrawWireMesh(drawMatrix, Color4.Lerp(Color4.grey, Color4.green, closeToRest));
                }

                // The current pose is drawn in red for comparison.
                mesh.DrawWireMesh(origin, Color4.red);
            }
        }
    }
}
