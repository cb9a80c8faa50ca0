/*
 * Compares two poses or two sensor data sets item by item and reports which items differ beyond a
 * small tolerance. Each Compare starts from an empty error string, appends a label for every
 * mismatch, and returns true only if nothing was appended.
 */
using System;
using System.Numerics;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;

namespace Entities.Components.Locomotion
{
    public static class NewtonoidHelper
    {
        /// <summary>
        /// Checks the hip, both feet's lowest collider points, sensor positions, then bone world
        /// positions, so errors lists mismatches in that order.
        /// </summary>
        public static bool Compare(INewtonoid a, INewtonoid b, out string errors)
        {
            errors = "";

            Vector3 arootPosition = a.GetHipPosition();
            Vector3 brootPosition = b.GetHipPosition();
            // This compares squared length against 0.01, so the two hips may be up to 0.1 apart.
            float hipDiff = (arootPosition - brootPosition).LengthSquared();
            if(hipDiff > 0.01f)
            {
                errors += "Hip, ";
            }

            Vector3 aLeftFootLowest = a.GetCollider(HumanBodyBone.LeftFoot).LowestPoint();
            Vector3 bLeftFootLowest = b.GetCollider(HumanBodyBone.LeftFoot).LowestPoint();
            // Plain distance is used here, so the tolerance is 0.01, and the message carries the
            // measured distance.
            float aLeftFootLowestDist = (aLeftFootLowest - bLeftFootLowest).Magnitude();
            if(aLeftFootLowestDist > 0.01f)
            {
                errors += "LEFTPOINT, " + aLeftFootLowestDist.ToString();
            }

            Vector3 aRightFootLowest = a.GetCollider(HumanBodyBone.RightFoot).LowestPoint();
            Vector3 bRightFootLowest = b.GetCollider(HumanBodyBone.RightFoot).LowestPoint();
            float aRightFootLowestDist = (aRightFootLowest - bRightFootLowest).Magnitude();
            if (aRightFootLowestDist > 0.01f)
            {
                errors += "RIGHTPOINT, " + aRightFootLowestDist.ToString();
            }

            // Every sensor type except Unknown is checked with the same squared tolerance.
            foreach (SmartsuitMCUSensorType type in Enum.GetValues(typeof(SmartsuitMCUSensorType)))
            {
                if (type == SmartsuitMCUSensorType.Unknown) continue;
                Vector3 aSensorPos = a.GetSensorPosition(type);
                Vector3 bSensorPos = b.GetSensorPosition(type);

                var diff = (aSensorPos - bSensorPos).LengthSquared();
                if (diff > 0.01f)
                {
                    errors += type.ToString() + ", ";
                }
            }

            // Bone indices 0–22 are checked, skipping 1–3, 5, 13 and 14; a bone with no transform
            // on either side is skipped rather than reported.
            for (int boneIndex = 0; boneIndex < 23; boneIndex++)
            {
                if ((boneIndex >= 1 && boneIndex <= 3) ||
                    boneIndex == 5 ||
                    boneIndex == 13 ||
                    boneIndex == 14) continue;

                var type = (HumanBodyBone)boneIndex;
                var aTransform = a.GetTransform(type);
                var bTransform = b.GetTransform(type);
                if (aTransform == null || bTransform == null) continue;

                Vector3 aPos = aTransform.GetWorldPosition();
                Vector3 bPos = bTransform.GetWorldPosition();

                var diff = (aPos - bPos).LengthSquared();
                if (diff > 0.01f)
                {
                    errors += type.ToString() + ", ";
                }
            }

            return errors == "";
        }


        /// <summary>
        /// Each sensor's world acceleration passes if it is within 0.1 of the other, since squared
        /// distance is tested against 0.01.
        /// </summary>
        public static bool Compare(ISmartsuitProData a, ISmartsuitProData b, out string errors)
        {
            errors = "";

            foreach (SmartsuitMCUSensorType type in Enum.GetValues(typeof(SmartsuitMCUSensorType)))
            {
                if (type == SmartsuitMCUSensorType.Unknown) continue;
                Vector3 aAccel = a.GetWorldAcceleration(type);
                Vector3 bAccel = b.GetWorldAcceleration(type);

                var diff = (aAccel - bAccel).LengthSquared();
                if (diff > 0.01f)
                {
                    errors += type.ToString() + ", ";
                }
            }

            return errors == "";
        }
    }
}
