/*
 * Two-bone inverse-kinematics helpers for a Limp, plus two MessagePack data classes. Pose with a
 * slide axis first moves the chain's parent (SlideParent) so the target lies within the straight
 * leg's reach, then solves the knee with RePose. RePose, QuickPose and TargetDistance use
 * law-of-cosines angles from TrianglesFromLengths or direct trigonometry. TwistAngle, TwistTarget
 * and ContinuousAngleValue measure the leg's twist, turn a twist back into a direction, and keep
 * successive angles continuous across the ±180° wrap. All solving reads and writes the Limp's
 * world positions and rotations directly.
 */
using System;
using System.Numerics;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Components.Reference;
using EntityMathematics;
using EntityMathematics.Extensions;
using MessagePack;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Serilog;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    public static class KinematicStatic
    {
        public static readonly Serilog.ILogger _logger = Logger.GetLogger().ForContext(typeof(KinematicStatic));

        /// <summary>
        /// The end rotation is captured after the slide and restored after RePose, so the foot ends
        /// with the world rotation it had once the parent moved.
        /// </summary>
        public static void Pose(Limp limp, Vector3 target, Vector3 slideAxis)
        {
            SlideParent(limp, target, slideAxis, false);
            Quaternion endRotation = limp.end.rotation;
            RePose(limp, target, Vector3.Zero, true, true);
            limp.end.rotation = endRotation;
        }

        /// <summary>
        /// Returns the offset along the upper-joint-to-target direction with length max(feather,
        /// overshoot); with a distance of 1.2, a full length of 1.0 and feather 0, the result is
        /// 0.2 units toward the target, and a reachable target gives length feather.
        /// </summary>
        public static Vector3 MoveToReach(Limp limp, Vector3 targetposition, float feather = 0f)
        {
            Vector3 toTarget = targetposition - limp.upper.position;
            float overshoot = toTarget.Length() - FullLength(limp) - feather;
            return Vector3.Normalize(toTarget) * Mathf.Max(feather, overshoot);
        }

        /// <summary>
        /// Treats the leg as straight at full extension: the part of delta perpendicular to
        /// slideAxis stays fixed and the slide along the axis is the remaining triangle leg; with
        /// full length 1.0 and horizontal distance 0.6 the joint ends 0.8 along the axis from the
        /// target.
        /// </summary>
        public static void SlideParent(Limp limp, Vector3 targetposition, Vector3 slideAxis, bool push = false)
        {
            if (float.IsNaN(targetposition.X))
            {
                return;
            }
            TransformComponent parent = limp.upper.parent;
            Vector3 parentJoint = limp.upper.position;
            float fullextension = FullLength(limp);
            Vector3 delta = parentJoint - targetposition;
            Vector3 horizontalDelta = Vector3Extensions.ProjectOnPlane(delta, slideAxis);
            float horzlegmag = NumericsExtension.Magnitude(horizontalDelta);
            // No slide along the axis can help when the perpendicular distance alone exceeds the
            // leg length, so the parent is left unmoved.
            if (horzlegmag > fullextension)
            {
                _logger.Information($"IK Actor Slide Parent is unsolvable because target is too far away from origin: horzlegmag={horzlegmag}, fullextension={fullextension}");
                return;
            }

            float slideLength = LegLengthOfTriangle(horzlegmag, fullextension);
            // The sign of delta along the axis decides which side of the target the joint lands
            // on, and slideAxis itself is used when delta has no component along it.
            Vector3 slideDirection = Vector3Extensions.Project(delta, slideAxis);
            if (!Vector3Extensions.NormalizeSafe(ref slideDirection))
            {
                slideDirection = slideAxis;
            }
            Vector3 parentJointTarget = targetposition + horizontalDelta + slideDirection * slideLength;
            // The new joint-to-target distance always equals full extension, so without push the
            // parent moves only when the target is currently beyond reach (a pull); push also
            // allows moving it away to straighten the leg.
            if (NumericsExtension.Magnitude(parentJointTarget - targetposition) > NumericsExtension.Magnitude(delta) && !push)
            {
                return;
            }

            // The parent is translated by the same offset the joint needs, which keeps the
            // parent-to-joint offset unchanged.
            Vector3 newParentPosition = parent.position + parentJointTarget - parentJoint;
            if (float.IsNaN(newParentPosition.X))
            {
                _logger.Error("IK Actor Slide Parent has NAN's");
                _logger.Error($"-Parent.position:{parent.position} parentJointtarget:{parentJointTarget} parentJoint:{parentJoint} slideAxis:{slideAxis}");
                _logger.Information($"-parentJointtarget = {targetposition} + {horizontalDelta} + {slideDirection} * {slideLength}");
                _logger.Information($"-delta = {delta}, slideAxis={slideAxis}");
                _logger.Information($"-targetposition = {targetposition}, push={push}");
                _logger.Information($"-fullextension = {fullextension}");
                return;
            }
            parent.position = newParentPosition;
        }

        /// <summary>
        /// Returns the other leg of a right triangle, for example 3 and 5 give 4; when legA exceeds
        /// the hypotenuse it returns 0 instead of taking the root of a negative number.
        /// </summary>
        public static float LegLengthOfTriangle(float legA, float hypotenuse)
        {
            if (legA > hypotenuse)
            {
                return 0f;
            }
            return (float)Math.Sqrt(hypotenuse * hypotenuse - legA * legA);
        }

        public static float FullLength(Limp limp)
        {
            return (limp.upper.position - limp.lower.position).Length() + (limp.lower.position - limp.end.position).Length();
        }

        public static float TargetDistance(Limp limp, float angle)
        {
            return TargetDistance((limp.lower.position - limp.upper.position).Length(), (limp.end.position - limp.lower.position).Length(), angle);
        }

        /// <summary>
        /// The angle is in degrees and the result equals the law-of-cosines distance sqrt(U² + L² −
        /// 2UL·cos angle): 0° gives |L − U| (folded) and 180° gives U + L; with U = L = 1 and 90°
        /// it is about 1.414.
        /// </summary>
        public static float TargetDistance(float UpperLeg, float LowerLeg, float angle)
        {
            angle *= Mathf.Deg2Rad;
            float sin = (float)Math.Sin(angle);
            float cos = (float)Math.Cos(angle);
            float across = LowerLeg * sin;
            float along = LowerLeg * cos - UpperLeg;
            return (float)Math.Sqrt(across * across + along * along);
        }

        /// <summary>
        /// Places the knee so that the upper-to-knee and knee-to-target segments match the bone
        /// lengths. angles.Z is the angle at the upper joint, opposite the lower bone, and it
        /// rotates the upper bone away from the target line about kneeAxis. Each bone is then aimed
        /// with LookRotation and the fixed boneCorrection.
        /// </summary>
        public static void RePose(Limp limp, Vector3 targetposition, Vector3 kneetargetPosition, bool autoKnee = true, bool keepEndOrientation = true)
        {
            if (float.IsNaN(targetposition.X))
            {
                return;
            }
            Quaternion endRotation = limp.end.rotation;
            // The flip sign mirrors both the bend axis and the hip angle for the flipped leg.
            float flip = limp.flipAxis ? -1f : 1f;
            Vector3 upperBone = limp.upper.position - limp.lower.position;
            Vector3 lowerBone = limp.lower.position - limp.end.position;
            Vector3 toTarget = targetposition - limp.upper.position;
            float upperLength = NumericsExtension.Magnitude(upperBone);
            float lowerLength = NumericsExtension.Magnitude(lowerBone);
            // A squared distance below 0.001 (about 0.032 units) leaves the limp untouched.
            if (float.IsNaN(toTarget.X) || Vector3Extensions.SqrMagnitude(toTarget) < 0.001f)
            {
                return;
            }

            float kneeAngle = Vector3Extensions.Angle(upperBone, lowerBone);
            // Gives weight 0 at knee angles up to 15°, 1 from 30° up, and 0.5 at 22.5°; near a
            // straight leg the cross product of almost parallel bones is close to zero, so the
            // hint from the bones' forward vectors dominates.
            float bendWeight = Mathf.InverseLerp(15f, 30f, kneeAngle);
            Vector3 bendAxis = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(lowerBone), Vector3.Normalize(upperBone))) * flip;
            Vector3 hintAxis = Vector3.Normalize(-Vector3.Lerp(limp.upper.forward, limp.lower.forward, 0.333f));
            Vector3 angles = TrianglesFromLengths(NumericsExtension.Magnitude(toTarget), upperLength, lowerLength);
            // Reflecting across the plane whose normal is hintAxis flips the bend axis's component
            // along the hint, keeping the knee bending to the hinted side.
            if (Vector3.Dot(bendAxis, hintAxis) < 0f)
            {
                bendAxis = Vector3.Reflect(bendAxis, hintAxis);
            }

            Vector3 kneeAxis = Vector3.Lerp(hintAxis, bendAxis, bendWeight);
            if (!Vector3Extensions.NormalizeSafe(ref kneeAxis))
            {
                kneeAxis = Vector3.UnitX;
            }
            Vector3 up = Vector3.Cross(toTarget, kneeAxis);
            Vector3Extensions.OrthoNormalize(ref toTarget, ref up);
            // Without autoKnee the up vector becomes the direction from the upper joint to
            // kneetargetPosition, negated for an unflipped limp.
            if (!autoKnee)
            {
                up = kneetargetPosition - limp.upper.position;
                if (!limp.flipAxis)
                {
                    up = -up;
                }
            }

            Vector3 kneeOffset = NumericsExtension.MultiplyWithVector(QuaternionExtensions.LookRotation(toTarget, up) * NumericsExtension.Euler(angles.Z * flip, 0f, 0f), new Vector3(0f, 0f, upperLength));
            Vector3 kneePosition = limp.upper.position + kneeOffset;
            Quaternion boneCorrection = NumericsExtension.Euler(90f, 0f, 180f);
            // The bones are rotated only when the knee is not at the target, where the lower
            // bone's look direction would be near zero.
            if (Vector3Extensions.SqrMagnitude(targetposition - kneePosition) > 0.001f)
            {
                limp.upper.rotation = QuaternionExtensions.LookRotation(kneePosition - limp.upper.position, kneeAxis) * boneCorrection;
                limp.lower.rotation = QuaternionExtensions.LookRotation(targetposition - kneePosition, kneeAxis) * boneCorrection;
            }
            if (keepEndOrientation)
            {
                limp.end.rotation = endRotation;
            }
        }

        /// <summary>
        /// Unlike RePose, this rotates the bones from their current pose: the lower bone turns by
        /// the gap between the current and the required knee angle, then the upper bone turns so
        /// the upper-to-end direction points at the target.
        /// </summary>
        public static void QuickPose(Limp limp, Vector3 targetposition)
        {
            Vector3 upperBone = limp.upper.position - limp.lower.position;
            Vector3 lowerBone = limp.lower.position - limp.end.position;
            Vector3 toTarget = targetposition - limp.upper.position;
            if (float.IsNaN(toTarget.X) || Vector3Extensions.SqrMagnitude(toTarget) < 0.001f)
            {
                return;
            }

            float kneeAngle = Vector3Extensions.Angle(upperBone, lowerBone);
            Vector3 bendAxis = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(lowerBone), Vector3.Normalize(upperBone)));
            Vector3 angles = TrianglesFromLengths(NumericsExtension.Magnitude(toTarget), NumericsExtension.Magnitude(upperBone), NumericsExtension.Magnitude(lowerBone));
            // The bone vectors make a 0° angle on a straight leg, so the interior knee angle is
            // 180 − kneeAngle. For example kneeAngle 30 (interior 150) with a required angles.X of
            // 120 gives a −30° turn about bendAxis.
            Quaternion kneeRotation = NumericsExtension.AngleAxis(kneeAngle - 180f + angles.X, bendAxis);
            limp.lower.rotation = kneeRotation * limp.lower.rotation;
            // The aim uses limp.end.position read after the knee rotation has been applied.
            Quaternion aimRotation = Vector3Extensions.FromToRotation(Vector3.Normalize(limp.end.position - limp.upper.position), Vector3.Normalize(toTarget));
            limp.upper.rotation = aimRotation * limp.upper.rotation;
        }

        /// <summary>
        /// Returns in degrees the angle opposite each side: X opposite dA, Y opposite dB, Z
        /// opposite dC; sides 3, 4, 5 give about 36.87, 53.13 and 90. Lengths that cannot form a
        /// triangle return 180 for one angle, X when dA is too long.
        /// </summary>
        public static Vector3 TrianglesFromLengths(float dA, float dB, float dC)
        {
            if (dB + dC < dA)
            {
                return new Vector3(180f, 0f, 0f);
            }
            if (Mathf.Abs(dC - dB) > dA)
            {
                if (dC < dB)
                {
                    return new Vector3(0f, 180f, 0f);
                }
                return new Vector3(0f, 0f, 180f);
            }
            float angleA = Angleof(dA, dB, dC);
            float angleB = Angleof(dB, dA, dC);
            float angleC = 180f - angleA - angleB;
            return new Vector3(angleA, angleB, angleC);
        }

        private static float Angleof(float A, float B, float C)
        {
            // Law of cosines for the angle opposite A; the clamp keeps rounding errors from
            // pushing Acos outside its domain.
            float cosine = Mathf.Clamp((B * B + C * C - A * A) / (2f * B * C), -1f, 1f);
            return Mathf.Rad2Deg * (float)Math.Acos(cosine);
        }

        public static void Pose(Limp limp, Vector3 target)
        {
            RePose(limp, target, Vector3.Zero, true, true);
        }

        /// <summary>
        /// Rotates the hinge axis by the rotation that takes the end-to-upper direction to +Y,
        /// flattens it onto the XZ plane and measures its signed angle from +Z about Y; an axis
        /// flattening onto +Z yields 90.
        /// </summary>
        public static float TwistAngle(Limp limp)
        {
            Vector3 endPosition = limp.end.position;
            Vector3 upperPosition = limp.upper.position;
            Vector3 axis = limp.Axis();
            if (limp.flipAxis)
            {
                axis = -axis;
            }
            Vector3 flatAxis = Vector3.Normalize(Vector3Extensions.ProjectOnPlane(NumericsExtension.MultiplyWithVector(Vector3Extensions.FromToRotation(upperPosition - endPosition, Vector3.UnitY), axis), Vector3.UnitY));
            float angle = Vector3Extensions.SignedAngle(Vector3.UnitZ, flatAxis, Vector3.UnitY);
            return 90f - angle;
        }

        /// <summary>
        /// Builds a unit vector at angle degrees from +Z toward +X in the XZ plane, then rotates it
        /// into the frame whose +Y points from IKTarget to the upper joint. The result is a
        /// direction, not a position.
        /// </summary>
        public static Vector3 TwistTarget(Limp limp, Vector3 IKTarget, float angle)
        {
            angle *= Mathf.Deg2Rad;
            Quaternion legRotation = Vector3Extensions.FromToRotation(Vector3.UnitY, limp.upper.position - IKTarget);
            Vector3 direction = new Vector3((float)Math.Sin(angle), 0f, (float)Math.Cos(angle));
            return NumericsExtension.MultiplyWithVector(legRotation, direction);
        }

        /// <summary>
        /// Shifts angle by whole turns until it lies within 180° of currentAngle, which is left
        /// unchanged; currentAngle 170 with angle −175 becomes 185.
        /// </summary>
        public static void ContinuousAngleValue(ref float currentAngle, ref float angle)
        {
            float difference = angle - currentAngle;
            while (Mathf.Abs(difference) > 180f)
            {
                if (difference > 0f)
                {
                    angle -= 360f;
                }
                else
                {
                    angle += 360f;
                }
                difference = angle - currentAngle;
            }
        }
    }

    /// <summary>
    /// MessagePack stores the five public fields under their names. Clone copies all five Vector3
    /// values into a new instance, and the explicit ICloneable.Clone forwards to it.
    /// </summary>
    [MessagePackObject(true)]
    public class MonkeyData : ICloneable
    {
        public Vector3 position = Vector3.Zero; //Position of the 'monkey' lies dormant when idle

        public Vector3 previousRelativeConctact = Vector3.Zero; //Relative sole position - around which foot pivots
        public Vector3 contact = Vector3.Zero; //Global sole position

        //monkey instrumentation debugging
        public Vector3 velocity = Vector3.Zero;
        public Vector3 acceleration = Vector3.Zero;

        object ICloneable.Clone()
        {
            return Clone();
        }
        public MonkeyData Clone()
        {
            return new MonkeyData
            {
                position = this.position,
                previousRelativeConctact = this.previousRelativeConctact,
                contact = this.contact,
                velocity = this.velocity,
                acceleration = this.acceleration,
            };
        }
    }

    /// <summary>
    /// kalmanfilter is marked IgnoreMember, so MessagePack neither writes nor reads it, and a
    /// deserialized instance carries no filter state.
    /// </summary>
    [MessagePackObject(true)]
    public class RichIMUSensorRuntimeData
    {
        
        public Vector3 modelPosition;
        public Vector3 modelVelocity;
        public Vector3 modelAcceleration;

        //Sensor in world space
        public Vector3 worldIMUPosition;
        public Vector3 worldIMUVelocity;
        public Vector3 worldIMUAcceleration;
        public Quaternion worldIMURotationVelocity;
        public Quaternion worldIMURotationAcceleration;
        
        public Quaternion previousIMUWorldRotation;
        [MessagePack.IgnoreMember]
        public KalmanFilter3D kalmanfilter;
    }
}
