/*
 * Clamps a joint's local rotation to per-axis angle ranges given in degrees, leaving the math to
 * AzimuthRotation.ApplyLimits with the chosen JointAxis. When UseDefaultRotation is set, the
 * limits are measured from a stored rest rotation rather than from identity.
 * SetDefaultRotationCurrent captures that rest rotation from the transform and switches the mode
 * on. ApplyLimitToTransfrom, also reached through HandleSecondPass, writes the limited rotation
 * back to the entity's local rotation.
 */
using System.Numerics;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Helper;
using MessagePack;
using Serilog;

namespace Entities.Components.Animation.IK{
    public class CharacterJointLimitComponent : EntityComponent, IRotationLimit{

        [Key("jointaxis")]
        [ExposedProperty("Axis")]
        public AzimuthRotation.RollAxis JointAxis;
        
        [Key("usedefault")]
        [ExposedProperty("Use Default")]
        public bool UseDefaultRotation = false;
        
        [Key("defaultrotation")]
        [ExposedProperty("Default")]
        public Quaternion DefaultRotation = Quaternion.Identity; //default rotation of the joint

        [Key("min")]
        [ExposedProperty("Minimum Degrees")]
        public Vector3 Min = new Vector3(-30, -30, -45); //min xyz angles in degrees

        [Key("max")]
        [ExposedProperty("Maximum Degrees")]
        public Vector3 Max = new Vector3(30, 30, 45); //max xyz angles in degrees

        [IgnoreMember]
        public override string FriendlyName => "Character Joint Limit";

    
        /// <summary>
        /// Apply limits in local

        public Quaternion ApplyLimitLocal(Quaternion quaternion){
            if(UseDefaultRotation){
                // The rotation is taken into the rest frame with Inverse(D)*q, limited there, then
                // returned to the original frame with D*. For example, with a 20° rest about X and
                // an incoming 70° about X, the limits see only the 50° offset from rest.
                return DefaultRotation * AzimuthRotation.ApplyLimits(Quaternion.Inverse(DefaultRotation) * quaternion, Min, Max, JointAxis);
            }else{
                return AzimuthRotation.ApplyLimits(quaternion, Min, Max, JointAxis);
            }
        }

        //This method is exposed thanks to the attribute
        [ExposedMethod]
        public void SetDefaultRotationCurrent(){
            // The current pose becomes the rest rotation, and relative mode is switched on, so
            // later limits are centred on this pose.
            DefaultRotation = entity.transform.localRotation;
            UseDefaultRotation = true;
        }

        /// <summary>
        /// Apply limits in local space by modifying the components' transform
        /// </summary>

        public void ApplyLimitToTransfrom(){
            // Reads the local rotation, limits it, and writes it back in one step; a rotation
            // already within limits is passed through ApplyLimits as well.
            entity.transform.localRotation = ApplyLimitLocal(entity.transform.localRotation);
        }

        public void HandleSecondPass(float time){
            ApplyLimitToTransfrom();
        }

        public void Reset(){
            // This component cannot be reset; any caller that invokes Reset through IRotationLimit
            // gets a NotSupportedException.
            throw new System.NotSupportedException();
        }
    }
}
