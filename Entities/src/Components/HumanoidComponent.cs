/*
 * Keeps a dictionary from humanoid bones to scene entities, derives a readiness status from it,
 * and poses the mapped skeleton. The mapping is filled one bone at a time through the property
 * shortcuts and SetBoneEntityReference, or in bulk by ApplyHumanoidCharacterBoneMap. The bulk path
 * matches entity names in the owning entity's hierarchy against a bone-name map. After a mapping
 * change, CheckBoneMappingStatus rebuilds the per-bone statuses and the overall status, and
 * ChangeStatus raises onStatusChanged whenever it accepts a new status. The pose methods start
 * from referencePose, which SetAsReferencePose captures, and set bone rotations by composing it
 * with driver poses loaded through EntityFactory. Only the bone dictionary and the reference pose
 * are serialized; OnDeserialize resolves the stored references against the entity's world and
 * recomputes both statuses.
 */
using Entities.Abstractions.Helper;
using Entities.Character.Humanoid;
using Entities.Components.Reference;
using Entities.Enumerators;
using Entities.Pipeline;
using Entities.Synchronization;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Entities.Components
{
    /// <summary>
    /// MessagePack writes only the members marked with Key, which are the bone dictionary and the
    /// reference pose. Everything marked IgnoreMember is rebuilt or left at its default after
    /// loading, including the statuses, the logger and the selected map.
    /// </summary>
    [MessagePackObject]
    public class HumanoidComponent : EntityComponent, IDeserializerHandler, ISynchronizedMemberPathSegment
    {
        /// <summary>
        /// Raised only from ChangeStatus, each time it accepts a status. CheckBoneMappingStatus
        /// resets status to NONE by assigning it directly, so that reset raises no event.
        /// </summary>
        public event EventHandler onStatusChanged;

        /// <summary>
        /// Only the initial value of statusText. After that, only ChangeStatus writes statusText,
        /// so this text can remain while status is NONE, for example when the status check stops
        /// early on a small dictionary.
        /// </summary>
        private const string STATUS_BONES_NOT_ASSIGNED = "Required Bones Are Not Assigned";
        private const string STATUS_REF_POSE_NOT_SET = "Please Update The Reference Pose";
        private const string STATUS_READY = "Ready";

        [IgnoreMember]
        public bool IsBodyLayerActive;


        [IgnoreMember]
        private readonly Serilog.ILogger _logger;

        /// <summary>
        /// Names given to the Syncable attributes. REFERENCE_POSE tags referencePose, APPLY_POSE
        /// tags ApplyPose and SYNCHRONIZE_MAPPING tags SynchronizeMapping.
        /// </summary>
        public const string REFERENCE_POSE = "ReferencePose";
        public const string APPLY_POSE = "ApplyPose";
        public const string SET_AS_REFERENCE_POSE = "SetAsReferencePose";
        public const string SYNCHRONIZE_MAPPING = "SynchronizeMapping";
        public const string AUTO_MAP_FROM_JALVORIX_CONVENTION = "AutoMapFromJalvorixConvention";
        public const string AUTO_MAP_FROM_MOTION_LIBRARY_CONVENTION = "AutoMapFromMotionLibraryConvention";
        public const string AUTO_MAP_FROM_HUMAN_IK_CONVENTION = "AutoMapFromHumanIKConvention";
        /// <summary>
        /// ChangeStatus ranks these values. ERROR overrides WARNING, and WARNING blocks a later
        /// READY. NONE means nothing has been decided since CheckBoneMappingStatus last reset the
        /// status.
        /// </summary>
        public enum Status
        {
            NONE,
            READY,
            WARNING,
            ERROR
        }
        /// <summary>
        /// Overall mapping status. It is reset to NONE at the start of each CheckBoneMappingStatus,
        /// and after that it moves only through ChangeStatus.
        /// </summary>
        [IgnoreMember]
        public Status status { get; private set; }

        /// <summary>
        /// CheckReferencePoseStatus sets this to whether referencePose exists and is not the
        /// identity pose.
        /// </summary>
        [IgnoreMember]
        public bool referencePoseStatus { get; private set; }

        [IgnoreMember]
        public bool referencePoseStatus2 { get; private set; }


        /// <summary>
        /// Reads the table that CheckBoneMappingStatus fills. The constructor already runs that
        /// check, so every bone yielded by HumanBodyBoneBaseEnumerator has an entry. Asking for any
        /// other bone throws KeyNotFoundException.
        /// </summary>
        public Status GetBoneStatus(HumanBodyBone bone)
        {
            return bonesStatus[bone];
        }

        #region Bone transforms shortcuts
        /// <summary>
        /// Each shortcut getter goes through GetEntityReference. It therefore never returns null,
        /// and reading a bone creates an empty entry for it. Each setter passes on only the entity
        /// held by the given reference, so assigning null unmaps the bone. Setters do not recheck
        /// the mapping status.
        /// </summary>
        [ExposedProperty("HIPS")]
        [IgnoreMember]
        public EntityReference hip
        {
            get
            {
                return GetEntityReference(HumanBodyBone.Hips);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.Hips, value?.entity);
            }
        }

        [ExposedProperty("SPINE")]
        [IgnoreMember]
        public EntityReference spine
        {
            get
            {
                return GetEntityReference(HumanBodyBone.Spine);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.Spine, value?.entity);
            }
        }

        [ExposedProperty("SPINE2")]
        [IgnoreMember]
        public EntityReference spine2
        {
            get
            {
                return GetEntityReference(HumanBodyBone.Spine2);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.Spine2, value?.entity);
            }
        }


        [ExposedProperty("SPINE3")]
        [IgnoreMember]
        public EntityReference spine3
        {
            get
            {
                return GetEntityReference(HumanBodyBone.Spine3);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.Spine3, value?.entity);
            }
        }

        [ExposedProperty("CHEST")]
        [IgnoreMember]
        public EntityReference chest
        {
            get
            {
                return GetEntityReference(HumanBodyBone.Chest);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.Chest, value?.entity);
            }
        }

        [ExposedProperty("NECK")]
        [IgnoreMember]
        public EntityReference neck
        {
            get
            {
                return GetEntityReference(HumanBodyBone.Neck);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.Neck, value?.entity);
            }
        }

        [ExposedProperty("HEAD")]
        [IgnoreMember]
        public EntityReference head
        {
            get
            {
                return GetEntityReference(HumanBodyBone.Head);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.Head, value?.entity);
            }
        }

        [ExposedProperty("LEFT_UPPER_LEG")]
        [IgnoreMember]
        public EntityReference leftupperleg
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftUpperLeg);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftUpperLeg, value?.entity);
            }
        }

        [ExposedProperty("LEFT_LOWER_LEG")]
        [IgnoreMember]
        public EntityReference leftlowerleg
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftLowerLeg);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftLowerLeg, value?.entity);
            }
        }

        [ExposedProperty("LEFT_FOOT")]
        [IgnoreMember]
        public EntityReference leftfoot
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftFoot);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftFoot, value?.entity);
            }
        }

        [ExposedProperty("LEFT_TOE")]
        [IgnoreMember]
        public EntityReference lefttoe
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftToe);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftToe, value?.entity);
            }
        }

        [ExposedProperty("RIGHT_UPPER_LEG")]
        [IgnoreMember]
        public EntityReference rightupperleg
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightUpperLeg);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightUpperLeg, value?.entity);
            }
        }

        [ExposedProperty("RIGHT_LOWER_LEG")]
        [IgnoreMember]
        public EntityReference rightlowerleg
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightLowerLeg);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightLowerLeg, value?.entity);
            }
        }

        [ExposedProperty("RIGHT_FOOT")]
        [IgnoreMember]
        public EntityReference rightfoot
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightFoot);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightFoot, value?.entity);
            }
        }

        [ExposedProperty("RIGHT_TOE")]
        [IgnoreMember]
        public EntityReference righttoe
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightToe);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightToe, value?.entity);
            }
        }

        [ExposedProperty("LEFT_SHOULDER")]
        [IgnoreMember]
        public EntityReference leftshoulder
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftShoulder);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftShoulder, value?.entity);
            }
        }
        [ExposedProperty("LEFT_UPPER_ARM")]
        [IgnoreMember]
        public EntityReference leftupperarm
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftUpperArm);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftUpperArm, value?.entity);
            }
        }
        [ExposedProperty("LEFT_LOWER_ARM")]
        [IgnoreMember]
        public EntityReference leftlowerarm
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftLowerArm);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftLowerArm, value?.entity);
            }
        }
        [ExposedProperty("LEFT_HAND")]
        [IgnoreMember]
        public EntityReference lefthand
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftHand);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftHand, value?.entity);
            }
        }
        /// <summary>
        /// The finger shortcuts follow the same get/set pattern. Each finger has metacarpal,
        /// proximal, medial and distal bones, while the thumbs have no medial bone.
        /// </summary>
        [ExposedProperty("LEFT_THUMB_METACARPAL")]
        [IgnoreMember]
        public EntityReference leftThumbMetacarpal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftThumbMetacarpal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftThumbMetacarpal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_THUMB_PROXIMAL")]
        [IgnoreMember]
        public EntityReference leftThumbProximal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftThumbProximal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftThumbProximal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_THUMB_DISTAL")]
        [IgnoreMember]
        public EntityReference leftThumbDistal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftThumbDistal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftThumbDistal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_INDEX_METACARPAL")]
        [IgnoreMember]
        public EntityReference leftIndexMetacarpal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftIndexMetacarpal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftIndexMetacarpal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_INDEX_PROXIMAL")]
        [IgnoreMember]
        public EntityReference leftIndexProximal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftIndexProximal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftIndexProximal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_INDEX_MEDIAL")]
        [IgnoreMember]
        public EntityReference leftIndexMedial
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftIndexMedial);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftIndexMedial, value?.entity);
            }
        }
        [ExposedProperty("LEFT_INDEX_DISTAL")]
        [IgnoreMember]
        public EntityReference leftIndexDistal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftIndexDistal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftIndexDistal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_MIDDLE_METACARPAL")]
        [IgnoreMember]
        public EntityReference leftMiddleMetacarpal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftMiddleMetacarpal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftMiddleMetacarpal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_MIDDLE_PROXIMAL")]
        [IgnoreMember]
        public EntityReference leftMiddleProximal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftMiddleProximal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftMiddleProximal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_MIDDLE_MEDIAL")]
        [IgnoreMember]
        public EntityReference leftMiddleMedial
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftMiddleMedial);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftMiddleMedial, value?.entity);
            }
        }
        [ExposedProperty("LEFT_MIDDLE_DISTAL")]
        [IgnoreMember]
        public EntityReference leftMiddleDistal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftMiddleDistal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftMiddleDistal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_RING_METACARPAL")]
        [IgnoreMember]
        public EntityReference leftRingMetacarpal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftRingMetacarpal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftRingMetacarpal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_RING_PROXIMAL")]
        [IgnoreMember]
        public EntityReference leftRingProximal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftRingProximal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftRingProximal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_RING_MEDIAL")]
        [IgnoreMember]
        public EntityReference leftRingMedial
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftRingMedial);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftRingMedial, value?.entity);
            }
        }
        [ExposedProperty("LEFT_RING_DISTAL")]
        [IgnoreMember]
        public EntityReference leftRingDistal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftRingDistal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftRingDistal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_LITTLE_METACARPAL")]
        [IgnoreMember]
        public EntityReference leftLittleMetacarpal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftLittleMetacarpal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftLittleMetacarpal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_LITTLE_PROXIMAL")]
        [IgnoreMember]
        public EntityReference leftLittleProximal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftLittleProximal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftLittleProximal, value?.entity);
            }
        }
        [ExposedProperty("LEFT_LITTLE_MEDIAL")]
        [IgnoreMember]
        public EntityReference leftLittleMedial
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftLittleMedial);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftLittleMedial, value?.entity);
            }
        }
        [ExposedProperty("LEFT_LITTLE_DISTAL")]
        [IgnoreMember]
        public EntityReference leftLittleDistal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.LeftLittleDistal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.LeftLittleDistal, value?.entity);
            }
        }

        [ExposedProperty("RIGHT_SHOULDER")]
        [IgnoreMember]
        public EntityReference rightshoulder
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightShoulder);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightShoulder, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_UPPER_ARM")]
        [IgnoreMember]
        public EntityReference rightupperarm
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightUpperArm);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightUpperArm, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_LOWER_ARM")]
        [IgnoreMember]
        public EntityReference rightlowerarm
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightLowerArm);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightLowerArm, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_HAND")]
        [IgnoreMember]
        public EntityReference righthand
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightHand);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightHand, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_THUMB_METACARPAL")]
        [IgnoreMember]
        public EntityReference rightThumbMetacarpal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightThumbMetacarpal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightThumbMetacarpal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_THUMB_PROXIMAL")]
        [IgnoreMember]
        public EntityReference rightThumbProximal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightThumbProximal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightThumbProximal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_THUMB_DISTAL")]
        [IgnoreMember]
        public EntityReference rightThumbDistal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightThumbDistal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightThumbDistal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_INDEX_METACARPAL")]
        [IgnoreMember]
        public EntityReference rightIndexMetacarpal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightIndexMetacarpal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightIndexMetacarpal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_INDEX_PROXIMAL")]
        [IgnoreMember]
        public EntityReference rightIndexProximal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightIndexProximal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightIndexProximal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_INDEX_MEDIAL")]
        [IgnoreMember]
        public EntityReference rightIndexMedial
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightIndexMedial);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightIndexMedial, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_INDEX_DISTAL")]
        [IgnoreMember]
        public EntityReference rightIndexDistal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightIndexDistal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightIndexDistal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_MIDDLE_METACARPAL")]
        [IgnoreMember]
        public EntityReference rightMiddleMetacarpal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightMiddleMetacarpal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightMiddleMetacarpal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_MIDDLE_PROXIMAL")]
        [IgnoreMember]
        public EntityReference rightMiddleProximal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightMiddleProximal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightMiddleProximal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_MIDDLE_MEDIAL")]
        [IgnoreMember]
        public EntityReference rightMiddleMedial
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightMiddleMedial);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightMiddleMedial, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_MIDDLE_DISTAL")]
        [IgnoreMember]
        public EntityReference rightMiddleDistal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightMiddleDistal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightMiddleDistal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_RING_METACARPAL")]
        [IgnoreMember]
        public EntityReference rightRingMetacarpal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightRingMetacarpal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightRingMetacarpal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_RING_PROXIMAL")]
        [IgnoreMember]
        public EntityReference rightRingProximal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightRingProximal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightRingProximal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_RING_MEDIAL")]
        [IgnoreMember]
        public EntityReference rightRingMedial
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightRingMedial);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightRingMedial, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_RING_DISTAL")]
        [IgnoreMember]
        public EntityReference rightRingDistal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightRingDistal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightRingDistal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_LITTLE_METACARPAL")]
        [IgnoreMember]
        public EntityReference rightLittleMetacarpal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightLittleMetacarpal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightLittleMetacarpal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_LITTLE_PROXIMAL")]
        [IgnoreMember]
        public EntityReference rightLittleProximal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightLittleProximal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightLittleProximal, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_LITTLE_MEDIAL")]
        [IgnoreMember]
        public EntityReference rightLittleMedial
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightLittleMedial);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightLittleMedial, value?.entity);
            }
        }
        [ExposedProperty("RIGHT_LITTLE_DISTAL")]
        [IgnoreMember]
        public EntityReference rightLittleDistal
        {
            get
            {
                return GetEntityReference(HumanBodyBone.RightLittleDistal);
            }
            set
            {
                SetBoneEntityReference(HumanBodyBone.RightLittleDistal, value?.entity);
            }
        }
        #endregion

        #region ComponentProperties
        /// <summary>
        /// Used as the prefix of the error messages that the pose methods log.
        /// </summary>
        [IgnoreMember]
        public override string FriendlyName => "Humanoid";

        /// <summary>
        /// Text shown beside status. Only ChangeStatus writes it, and always together with status.
        /// </summary>
        [ExposedProperty("Status", false, false)]
        [IgnoreMember]
        public string statusText { get; private set; } = STATUS_BONES_NOT_ASSIGNED;

        /// <summary>
        /// Serialized under the key "bones". An entry whose reference holds no entity means the
        /// bone is unmapped. Entries are added lazily by GetEntityReference, and
        /// CheckBoneMappingStatus evaluates the mapping only once there are at least 61 entries.
        /// </summary>
        [Key("bones")]
        public Dictionary<HumanBodyBone, EntityReference> entitybones { get; set; } = new Dictionary<HumanBodyBone, EntityReference>();

        /// <summary>
        /// Per-bone result of the last CheckBoneMappingStatus. That method clears and refills this
        /// table each time it runs, and GetBoneStatus reads it.
        /// </summary>
        [IgnoreMember]
        private Dictionary<HumanBodyBone, Status> bonesStatus = new Dictionary<HumanBodyBone, Status>();

        /// <summary>
        /// Captured from the live skeleton by SetAsReferencePose. Every pose method composes its
        /// driver rotations with this pose, so it must be set before those methods give meaningful
        /// results.
        /// </summary>
        [Key("referencePose")]
        [Syncable(REFERENCE_POSE)]
        public HumanBodyPose referencePose { get; set; } = new HumanBodyPose();
        #endregion
        /// <summary>
        /// On a new component the dictionary is empty. The status check therefore fills bonesStatus
        /// with NONE for every base bone and returns before it evaluates anything, which leaves
        /// status at NONE.
        /// </summary>
        public HumanoidComponent() : base()
        {
            _logger = Logger.GetLogger<HumanoidComponent>();
            InitializeEntityReferences();
            CheckBoneMappingStatus();
        }

        /// <summary>
        /// Replaces only a null dictionary and keeps an existing one with its entries.
        /// OnDeserialize also calls this when loading produced no dictionary.
        /// </summary>
        private void InitializeEntityReferences()
        {
            if (this.entitybones == null)
            {
                this.entitybones = new Dictionary<HumanBodyBone, EntityReference>();
            }
        }

        /// <summary>
        /// Inserts an empty reference for a bone that has no entry, so even a read grows
        /// entitybones. This lazy insertion is what lets ApplyHumanoidCharacterBoneMap reach the
        /// 61-entry threshold that CheckBoneMappingStatus requires.
        /// </summary>
        private EntityReference GetEntityReference(HumanBodyBone bone)
        {
            if (!entitybones.ContainsKey(bone))
            {
                entitybones.Add(bone, new EntityReference());
            }
            return entitybones[bone];
        }
        /// <summary>
        /// Changes the existing reference object in place rather than replacing it, so any code
        /// holding that EntityReference sees the new entity. The status recheck is opt-in, which
        /// lets bulk callers assign many bones and check only once at the end.
        /// </summary>
        public void SetBoneEntityReference(HumanBodyBone bone, Entity entity, bool autoCheckBoneMappingStatus = false)
        {
            GetEntityReference(bone).entity = entity;
            if (autoCheckBoneMappingStatus)
            {
                CheckBoneMappingStatus();
            }
        }

        /// <summary>
        /// Keeps every key and only nulls the entities. The dictionary size is unchanged, so it
        /// still meets the entry threshold, and every required body part then reports missing on
        /// the next check.
        /// </summary>
        public void ClearEntityReferences(bool autoCheckBoneMappingStatus = false)
        {
            foreach (var entityBone in entitybones) 
            {
                entityBone.Value.entity = null;
            }
            if (autoCheckBoneMappingStatus)
            {
                CheckBoneMappingStatus();
            }
        }

        /// <summary>
        /// Linear scan over all entries. Passing null returns true whenever some entry has no
        /// entity.
        /// </summary>
        public bool IsEntityBinded(Entity entity)
        {
            foreach (var entityBone in entitybones)
            {
                if (entityBone.Value.entity == entity)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks for the key first, so unlike the shortcut getters this does not add an entry. It
        /// returns null both for a bone without an entry and for an unmapped bone.
        /// </summary>
        public Entity GetBoneEntity(HumanBodyBone bone)
        {
            if (entitybones.ContainsKey(bone)) 
            {
                return GetEntityReference(bone)?.entity;
            }
            return null;
        }

        /// <summary>
        /// Builds a new list on each call, in dictionary enumeration order, and skips unmapped
        /// bones. An entity mapped to two bones appears twice.
        /// </summary>
        public List<Entity> GetAllBoneEntities()
        {
            List<Entity> buff = new List<Entity>();
            foreach (var entityBone in entitybones)
            {
                if (entityBone.Value.entity != null)
                {
                    buff.Add(entityBone.Value.entity);
                }
            }
            return buff;
        }

        /// <summary>
        /// Returns the key of the first entry holding this entity. When nothing matches it returns
        /// the cast value -1, which callers must test for. A null argument matches the first
        /// unmapped entry.
        /// </summary>
        public HumanBodyBone GetBoneEnum(Entity bone)
        {
            foreach (var kvp in entitybones)
            {
                if (kvp.Value.entity == bone)
                {
                    return kvp.Key;
                }
            }
            return (HumanBodyBone)(-1);
        }

        /// <summary>
        /// The result of the fallback attempt is discarded, so callers cannot tell whether either
        /// map reached the missing-bone limit.
        /// </summary>
        public void EstimateReferencesFromNewton()
        {

            // Jalvorix naming is tried first. The motion-library map is applied only when that
            // attempt leaves 5 or more bones missing.
            if (!ApplyHumanoidCharacterBoneMap(DefaultHumanoidMaps.GetJalvorixDefaultMap()))
            {
                ApplyHumanoidCharacterBoneMap(DefaultHumanoidMaps.GetMotionLibraryDefaultMap());
            }
        }

        /// <summary>
        /// Applies a single predefined map with no fallback, and ignores whether it reached the
        /// missing-bone limit.
        /// </summary>
        public void EstimateReferencesFromKinect()
        {
            ApplyHumanoidCharacterBoneMap(DefaultHumanoidMaps.GetKinectDefaultMap());
        }

        /// <summary>
        /// Records each mapped bone under its entity's name. The map stores names rather than
        /// entities, so applying it later resolves bones by name again in whatever hierarchy it is
        /// applied to.
        /// </summary>
        [ExposedMethod]
        public HumanoidCharacterBoneMap CreateNewMapFromReferences() 
        {
            HumanoidCharacterBoneMap map = new HumanoidCharacterBoneMap();
            foreach (var entityBone in entitybones)
            {
                if (entityBone.Value != null && entityBone.Value.entity != null)
                {
                    map[entityBone.Key] = entityBone.Value.entity.name;
                }
            }
            return map;
        }

        /// <summary>
        /// Unlike AutoMapFromMotionLibraryConvention, this discards the result of the missing-bone
        /// check.
        /// </summary>
        [ExposedMethod]
        public void AutoMapFromJalvorixConvention()
        {
            ApplyHumanoidCharacterBoneMap(DefaultHumanoidMaps.GetJalvorixDefaultMap());
        }

        [ExposedMethod]
        public bool AutoMapFromMotionLibraryConvention()
        {
            return ApplyHumanoidCharacterBoneMap(DefaultHumanoidMaps.GetMotionLibraryDefaultMap());
        }

        /// <summary>
        /// After the name map is applied, the chest is chosen by walking the numbered spine
        /// children under the mapped spine. The walk uses the map's own matching pattern.
        /// </summary>
        [ExposedMethod]
        public void AutoMapFromHumanIKConvention()
        {
            HumanoidCharacterBoneMap map = DefaultHumanoidMaps.GetHumanIKDefaultMap();
            ApplyHumanoidCharacterBoneMap(map);
            SetupChestBone(map.matchingPattern);
        }

        [ExposedMethod]
        public void AutoMapFromUEConvention()
        {
            HumanoidCharacterBoneMap map = DefaultHumanoidMaps.GetUEDefaultMap();
            ApplyHumanoidCharacterBoneMap(map);
        }

        [ExposedMethod]
        public void AutoMapFromBipedConvention()
        {
            HumanoidCharacterBoneMap map = DefaultHumanoidMaps.GetBipedDefaultMap();
            ApplyHumanoidCharacterBoneMap(map);
        }


        /// <summary>
        /// Walks down from the mapped spine, searching each level's children for the next numbered
        /// spine name. For example, with Spine having a child Spine1, which has a child Spine2 with
        /// no Spine3 child, the loop breaks at spineIndex 3 and the Spine2 entity becomes the
        /// chest. If no Spine1 child exists, spineIndex stays 1 and the mapping is left unchanged.
        /// Nothing happens when the spine is unmapped.
        /// </summary>
        private void SetupChestBone(HumanoidCharacterBoneMap.NameMatchingPattern matchingPattern)
        {
            if (this.spine.entity != null) 
            {
                Entity highestSpineEntity = this.spine.entity;
                int spineIndex = 1;
                // Checks at most Spine1 through Spine9. If all nine are found, the loop exits with
                // spineIndex 10 and the deepest match is used.
                for (; spineIndex < 10; spineIndex++)
                {
                    bool spineFound = false;
                    foreach (Entity child in highestSpineEntity.children)
                    {
                        if (DoesEntityNameMatchMappedBoneName(child.name, "Spine" + spineIndex, matchingPattern))
                        {
                            highestSpineEntity = child;
                            spineFound = true;
                            break;
                        }
                    }
                    if (!spineFound) { break; } //If found no matching Spine N children break the loop!
                }

                // The entity is unmapped from any other bone first, so the chosen spine entity is
                // not also held by the bone the name map gave it.
                if (spineIndex - 1 > 0) //Only if at least one SpineN was found
                {
                    RemoveBoneMappingFor(highestSpineEntity);
                    SetBoneEntityReference(HumanBodyBone.Chest, highestSpineEntity);
                }
            }
        }

        /// <summary>
        /// Clears only the first entry holding the entity and then stops. It keeps the key, so the
        /// dictionary size does not change.
        /// </summary>
        private void RemoveBoneMappingFor(Entity entity) 
        {
            foreach (var entityBone in entitybones)
            {
                if (entityBone.Value.entity == entity)
                {
                    entityBone.Value.entity = null;
                    return;
                }
            }
        }




        /// <summary>
        /// Tries each entity in the owning entity's hierarchy against the bones in enumerator
        /// order, and the first bone whose name matches claims that entity. Each entity is
        /// therefore assigned to at most one bone. When several entities match the same bone, the
        /// later one in hierarchy order overwrites the earlier one. With Contains or Pre matching
        /// the bone order matters, because an entity whose name includes two mapped names goes to
        /// whichever bone comes first. Bones with an empty name are never matched.
        /// </summary>
        private Dictionary<HumanBodyBone, Entity> MapCharacterMapToEntities(HumanoidCharacterBoneMap characterBoneMap) 
        {
            Dictionary<HumanBodyBone, Entity> buff = new Dictionary<HumanBodyBone, Entity>();
            foreach (Entity entityFromSkeleton in new AllEntitiesInHierarchyEnumerable(entity))
            {
                foreach (HumanBodyBone bone in new HumanBodyBoneAllEnumerator())
                {
                    string boneName = characterBoneMap[bone];
                    if (!String.IsNullOrEmpty(boneName))
                    {
                        if (DoesEntityNameMatchMappedBoneName(entityFromSkeleton.name, boneName, characterBoneMap.matchingPattern))
                        {
                            buff[bone] = entityFromSkeleton;
                            break;
                        }
                    }
                }
            }
            return buff;
        }

        /// <summary>
        /// Both names are lowered with ToLowerInvariant, so every pattern ignores case. For
        /// example, with Pre, "Hips_01" matches "hips" and "HIP" matches "hip". A pattern value not
        /// listed returns false.
        /// </summary>
        private bool DoesEntityNameMatchMappedBoneName(String entityName, String boneName, HumanoidCharacterBoneMap.NameMatchingPattern matchingPattern) 
        {
            switch (matchingPattern)
            {
                case HumanoidCharacterBoneMap.NameMatchingPattern.Exact: return entityName.ToLowerInvariant() == boneName.ToLowerInvariant();
                case HumanoidCharacterBoneMap.NameMatchingPattern.Contains: return entityName.ToLowerInvariant().Contains(boneName.ToLowerInvariant());
                case HumanoidCharacterBoneMap.NameMatchingPattern.Pre: return entityName.ToLowerInvariant().StartsWith(boneName.ToLowerInvariant());
                case HumanoidCharacterBoneMap.NameMatchingPattern.Post: return entityName.ToLowerInvariant().EndsWith(boneName.ToLowerInvariant());
                default: return false;
            }
        }

        /// <summary>
        /// Not serialized. ApplySelectedMap does nothing until this is set.
        /// </summary>
        [ExposedProperty("Selected Character Map", false, false)]
        [IgnoreMember]
        public HumanoidCharacterBoneMap selectedMap { get; set; }

        [ExposedMethod]
        public void ApplySelectedMap() 
        {
            if (selectedMap != null)
            {
                ApplyHumanoidCharacterBoneMap(selectedMap);
            }
        }

        /// <summary>
        /// Rebuilds the whole mapping from the map. Each index is cleared before it is assigned, so
        /// a bone the map does not find ends up unmapped. Only indices below 61 count toward the
        /// missing-bone limit. For example, with 61 counted bones, 57 found leaves 4 missing and
        /// returns true, while 56 found leaves 5 missing and returns false.
        /// </summary>
        public bool ApplyHumanoidCharacterBoneMap(HumanoidCharacterBoneMap characterBoneMap)
        {
            Dictionary<HumanBodyBone, Entity> entitiesFromSkeleton = MapCharacterMapToEntities(characterBoneMap);

            int boneCount = 0;
            int assignedCount = 0;
            // Touches every index from 0 to 68, so after this call entitybones has an entry for
            // each of them and meets the 61-entry threshold in CheckBoneMappingStatus.
            for (int i = 0; i < 69; i++)
            {
                HumanBodyBone bone = (HumanBodyBone)i;
                GetEntityReference(bone).entity = null;
                if (entitiesFromSkeleton.TryGetValue(bone, out Entity buff))
                {
                    // Clears the entity from any bone at a higher index that has not been reset
                    // yet in this pass, so one entity does not end up on two bones.
                    RemoveBoneMappingFor(buff);
                    SetBoneEntityReference(bone, buff);
                    if (i < 61) assignedCount++;
                }
                if (i < 61) boneCount++; //Bone count without Virtual and LastBone
            }

            // Status is recomputed once here, because the assignments above use
            // SetBoneEntityReference without its recheck.
            CheckBoneMappingStatus();

            return (boneCount - assignedCount) < 5; //Less than 5 missing bones
        }

        /// <summary>
        /// ApplyPose runs first, so InitializeRollRotations sees the skeleton already in the
        /// reference pose.
        /// </summary>
        [ExposedMethod]
        public void RestoreToReferencePose()
        {
            if (referencePose == null)
            {
                _logger.Error(this.FriendlyName +" - referencePose not set!");
                return;
            }
            this.ApplyPose(referencePose);
            referencePose.InitializeRollRotations(this);
        }

        /// <summary>
        /// Restores the reference pose, then gives the left and right upper arms a quarter turn of
        /// roll in opposite directions, each combined with that arm's reference rotation. Both
        /// upper arms must be mapped.
        /// </summary>
        [ExposedMethod]
        public void MakeAStraightPose()
        {
            if (referencePose == null)
            {
                _logger.Error(this.FriendlyName + " - referencePose not set!");
                return;
            }
            RestoreToReferencePose();

            var relaxl = Quaternion.CreateFromYawPitchRoll(0, 0, Mathf.HalfPI);
            var relaxr = Quaternion.CreateFromYawPitchRoll(0, 0, -Mathf.HalfPI);
            leftupperarm.entity.transform.SetModelRotation(relaxl * referencePose.GetRotation(HumanBodyBone.LeftUpperArm));
            rightupperarm.entity.transform.SetModelRotation(relaxr * referencePose.GetRotation(HumanBodyBone.RightUpperArm));

        }
        /// <summary>
        /// Measures how far each arm, from upper arm to hand, is from perpendicular to the spine
        /// line from hips to chest. The absolute dot product of the unit directions is 0 for a
        /// perfectly perpendicular arm. Hips, chest, both hands and both upper arms must be mapped,
        /// or the result is false with score 0.
        /// </summary>
        public bool IsTPose(out float score, bool doEnhanceChecks = false)
        {
            score = 0;
            if (hip.entity == null || chest.entity == null) { return false; }
            Vector3 spineDir = Vector3.Normalize(chest.entity.transform.position - hip.entity.transform.position);

            if (lefthand.entity == null || righthand.entity == null || leftupperarm.entity == null || rightupperarm.entity == null)
            {
                return false;
            }

            Vector3 lefthandarmsDot = Vector3.Normalize(lefthand.entity.transform.position - leftupperarm.entity.transform.position);
            Vector3 righthandarmsDot = Vector3.Normalize(righthand.entity.transform.position - rightupperarm.entity.transform.position);
            float rightScore = Mathf.Abs(Vector3.Dot(lefthandarmsDot, spineDir));
            float leftScore = Mathf.Abs(Vector3.Dot(righthandarmsDot, spineDir));

            if (rightScore > 0.25f || leftScore > 0.25f) { return false; } //0.25 = perpendicular +- 15 degrees

            // The score is the larger squared dot product, so lower is better. For example, dots
            // of 0.2 and 0.1 give a score of 0.04. The score is set before the enhanced checks, so
            // a false from those checks still leaves this value in score.
            score = Mathf.Max(rightScore * rightScore, leftScore * leftScore);
            // The enhanced checks require the legs to be nearly parallel to the spine, the left
            // arm and right leg to be nearly straight, and the head to be in line with the spine,
            // each with an absolute dot of at least 0.85. They read the leg, foot and lower-arm
            // entities, so those bones must be mapped; only the head is checked for null.
            if (doEnhanceChecks)
            {
                //check if legs are parallel to spine
                Vector3 rightlegsspinedot = Vector3.Normalize(rightupperleg.entity.transform.position - rightfoot.entity.transform.position);
                righthandarmsDot = Vector3.Normalize(leftupperleg.entity.transform.position - leftfoot.entity.transform.position);
                rightScore = Mathf.Abs(Vector3.Dot(rightlegsspinedot, spineDir));
                leftScore = Mathf.Abs(Vector3.Dot(righthandarmsDot, spineDir));
                if (rightScore < 0.85f || leftScore < 0.85f) { return false; }

                //check if lower arms are not bent
                Vector3 lefthand_handarmdot = Vector3.Normalize(lefthand.entity.transform.position - leftlowerarm.entity.transform.position);
                righthandarmsDot = Vector3.Normalize(leftlowerarm.entity.transform.position - leftupperarm.entity.transform.position);
                rightScore = Mathf.Abs(Vector3.Dot(lefthand_handarmdot, righthandarmsDot));
                if (rightScore < 0.85f) { return false; }

                //check if lower legs are not bent
                Vector3 rightfootlowerlegdot = Vector3.Normalize(rightfoot.entity.transform.position - rightlowerleg.entity.transform.position);
                righthandarmsDot = Vector3.Normalize(rightlowerleg.entity.transform.position - rightupperleg.entity.transform.position);
                rightScore = Mathf.Abs(Vector3.Dot(rightfootlowerlegdot, righthandarmsDot));
                if (rightScore < 0.85f) { return false; }

                //check if head is in line with spine
                if (head.entity == null) { return false; }
                var _dot = Vector3.Normalize(head.entity.transform.position - chest.entity.transform.position);
                rightScore = Mathf.Abs(Vector3.Dot(_dot, spineDir));
                if (rightScore < 0.85f) { return false; }


            }
            return true;
        }

        /// <summary>
        /// Sets each mapped base bone, except the eight non-thumb metacarpals, to its reference
        /// rotation combined with the inverted driver A-pose rotation. This is the counterpart of
        /// the forward composition in MakeAnAPose. Like that method, it sets absolute model
        /// rotations from referencePose rather than adjusting the current pose. Unlike MakeAnAPose,
        /// it neither restores the reference pose first nor checks referencePose for null.
        /// useUE5Pose picks which pair of driver poses is loaded.
        /// </summary>
        public void BackTransformFromAPoseToTPose(bool useUE5Pose = false) 
        {
            HumanBodyBone[] fingerBones = new HumanBodyBone[8] {
                    HumanBodyBone.LeftIndexMetacarpal,
                    HumanBodyBone.LeftMiddleMetacarpal,
                    HumanBodyBone.LeftRingMetacarpal,
                    HumanBodyBone.LeftLittleMetacarpal,
                    HumanBodyBone.RightIndexMetacarpal,
                    HumanBodyBone.RightMiddleMetacarpal,
                    HumanBodyBone.RightRingMetacarpal,
                    HumanBodyBone.RightLittleMetacarpal
            };
            if (!useUE5Pose)
            {
                EntityFactory.LoadMannequinTPose();
            }
            else
            {
                EntityFactory.LoadMannyTPose();
            }
            HumanBodyPose driverAPose = useUE5Pose ? EntityFactory.LoadMannyAPose() : EntityFactory.LoadMannequinAPose();
            foreach (HumanBodyBone bone in new HumanBodyBoneBaseEnumerator())
            {
                if (!Contains(fingerBones, bone))
                {
                    TransformComponent subTrans = GetBoneEntity(bone)?.transform;
                    if (subTrans == null) { continue; }
                    var referenceRotation = this.referencePose.GetRotation(bone);
                    var modelRotation = driverAPose.GetRotation(bone).Invert() * referenceRotation;
                    subTrans.SetModelRotation(modelRotation);

                }
            }
        }

        /// <summary>
        /// Restores the reference pose, then sets each mapped base bone, except the eight non-thumb
        /// metacarpals, to the driver A-pose rotation composed with its reference rotation. Thumb
        /// bones and the other finger segments are still driven. useUE5Pose picks which A pose is
        /// loaded.
        /// </summary>
        [ExposedMethod]
        public void MakeAnAPose(bool useUE5Pose = false)
        {
            if (referencePose == null)
            {
                _logger.Error(this.FriendlyName + " - referencePose not set!");
                return;
            }
            RestoreToReferencePose();

            HumanBodyBone[] fingerBones = new HumanBodyBone[8] {
                    HumanBodyBone.LeftIndexMetacarpal,
                    HumanBodyBone.LeftMiddleMetacarpal,
                    HumanBodyBone.LeftRingMetacarpal,
                    HumanBodyBone.LeftLittleMetacarpal,
                    HumanBodyBone.RightIndexMetacarpal,
                    HumanBodyBone.RightMiddleMetacarpal,
                    HumanBodyBone.RightRingMetacarpal,
                    HumanBodyBone.RightLittleMetacarpal
            };
            HumanBodyPose driverAPose = useUE5Pose ? EntityFactory.LoadMannyAPose() : EntityFactory.LoadMannequinAPose();
            foreach (HumanBodyBone bone in new HumanBodyBoneBaseEnumerator())
            {
                if (!Contains(fingerBones, bone))
                {
                    TransformComponent subTrans = GetBoneEntity(bone)?.transform;
                    if (subTrans != null)
                    { 
                        subTrans.SetModelRotation(driverAPose.GetRotation(bone) * referencePose.GetRotation(bone));
                    }
                    
                }
            }
        }

        /// <summary>
        /// Linear membership test. The callers' arrays convert implicitly to ReadOnlySpan.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool Contains(ReadOnlySpan<HumanBodyBone> span, HumanBodyBone bone)
        {
            for (int i = 0; i < span.Length; i++)
            {
                if (span[i] == bone)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same composition as MakeAnAPose but driven by the relaxed T pose. The inner loop drops
        /// the eight non-thumb metacarpals by nulling the transform before the rotation is applied.
        /// </summary>
        [ExposedMethod]
        public void MakeARelaxTPose()
        {
            if (referencePose == null)
            {
                _logger.Error("referencePose not set!");
                return;
            }
            RestoreToReferencePose();

            HumanBodyBone[] fingerBones = new HumanBodyBone[8] {
                    HumanBodyBone.LeftIndexMetacarpal,
                    HumanBodyBone.LeftMiddleMetacarpal,
                    HumanBodyBone.LeftRingMetacarpal,
                    HumanBodyBone.LeftLittleMetacarpal,
                    HumanBodyBone.RightIndexMetacarpal,
                    HumanBodyBone.RightMiddleMetacarpal,
                    HumanBodyBone.RightRingMetacarpal,
                    HumanBodyBone.RightLittleMetacarpal
            };
            HumanBodyPose driverAPose = EntityFactory.LoadRelaxTPose();

            foreach (HumanBodyBone bone in new HumanBodyBoneBaseEnumerator())
            {
                TransformComponent subTrans = GetBoneEntity(bone)?.transform;
                for (int i = 0; i < fingerBones.Length; i++) //dont apply the pose for fingers
                {
                    if (fingerBones[i] == bone) { subTrans = null; break; }
                }
                if (subTrans != null)
                {
                    subTrans.SetModelRotation(driverAPose.GetRotation(bone) * referencePose.GetRotation(bone));
                }
            }
        }


        /// <summary>
        /// Selects the opposite set from the other pose methods. Only the six thumb bones are
        /// driven by the loaded T pose, and every other bone keeps the reference rotation set by
        /// RestoreToReferencePose.
        /// </summary>
        [ExposedMethod]
        public void MakeABipedTPose()
        {
            if (referencePose == null)
            {
                _logger.Error("referencePose not set!");
                return;
            }
            RestoreToReferencePose();

            HumanBodyBone[] fingerBones = new HumanBodyBone[6] {
                    HumanBodyBone.LeftThumbMetacarpal,
                    HumanBodyBone.LeftThumbProximal,
                    HumanBodyBone.LeftThumbDistal,
                    HumanBodyBone.RightThumbMetacarpal,
                    HumanBodyBone.RightThumbProximal,
                    HumanBodyBone.RightThumbDistal
            };
            HumanBodyPose driverAPose = EntityFactory.LoadBipedTPose();
            foreach (HumanBodyBone bone in fingerBones)
            {
                TransformComponent subTrans = GetBoneEntity(bone)?.transform;
                if (subTrans != null)
                {
                    subTrans.SetModelRotation(driverAPose.GetRotation(bone) * referencePose.GetRotation(bone));
                }
            }


        }

        /// <summary>
        /// Sets the local rotation, not the model rotation, of the six thumb bones to identity, so
        /// each one aligns with its parent. Unmapped thumbs are skipped, and the rest of the
        /// skeleton is not restored first.
        /// </summary>
        [ExposedMethod]
        public void ZeroRotationsOnFingers() 
        {
            HumanBodyBone[] fingerBones = new HumanBodyBone[6] {
                    HumanBodyBone.LeftThumbMetacarpal,
                    HumanBodyBone.LeftThumbProximal,
                    HumanBodyBone.LeftThumbDistal,
                    HumanBodyBone.RightThumbMetacarpal,
                    HumanBodyBone.RightThumbProximal,
                    HumanBodyBone.RightThumbDistal
            };
            EntityFactory.LoadBipedTPose();
            foreach (HumanBodyBone bone in fingerBones)
            {
                TransformComponent subTrans = GetBoneEntity(bone)?.transform;
                if (subTrans == null) { continue; }
                subTrans.SetLocalRotation(Quaternion.Identity);
            }
        }

        /// <summary>
        /// Writes the pose into each mapped base bone. The hips also get their model position from
        /// the pose before their rotation is set. Each rotation from the pose is assigned to the
        /// transform directly, without being combined with referencePose.
        /// </summary>
        [Syncable(APPLY_POSE)]
        public void ApplyPose(HumanBodyPose pose)
        {
            //SET ROTATIONS AND POSITIONS OF THE ENTITIES THAT ARE MAPPED TO THE POSE
            foreach (HumanBodyBone bone in new HumanBodyBoneBaseEnumerator())
            {
                Entity boneEntity = GetEntityReference(bone)?.entity;
                if (boneEntity != null)
                {
                    if (bone == HumanBodyBone.Hips)
                    {
                        boneEntity.transform.SetModelPosition(pose.HipPosition);
                    }

                    var qua = pose.GetRotation(bone);
                    boneEntity.transform.rotation = qua;
                }
            }
        }

        /// <summary>
        /// The mapping check runs before the reference-pose check, so the latter sees the current
        /// status. InitializeFromHumanoid reads the bones as currently mapped.
        /// </summary>
        [ExposedMethod]
        public void SetAsReferencePose()
        {
            referencePose.InitializeFromHumanoid(this);
            CheckBoneMappingStatus();
            CheckReferencePoseStatus();
        }

        #region Entity Reference

        /// <summary>
        /// The reference pose is prepared first, then each stored bone reference is resolved
        /// against the owning entity's world; null references are skipped. If the component has no
        /// entity yet, the references stay unresolved. Both status checks run last so that they see
        /// the resolved references.
        /// </summary>
        public void OnDeserialize()
        {
            referencePose.OnDeserialize();
            if (entitybones != null)
            { //Check if entitybones is not null, just in case...
                if (entity != null)
                { //Check if this humanoidcomponents entity is not null, just in case...

                    foreach (var entityReference in entitybones)
                    { //Loop through all entity bone references
                        entityReference.Value?.Deserialize(entity.world); //Deserialize!
                    }
                }
            }
            else
            { //if Entitybones is null...create new dictionary of references
                InitializeEntityReferences();
            }

            CheckBoneMappingStatus(); //Check bone mappings so editable inspector field status gets a good Ok message
            CheckReferencePoseStatus(); //Check if reference pose is actually setup.
        }
        #endregion

        /// <summary>
        /// Cleared first so that a missing or identity reference pose reports false.
        /// </summary>
        private void CheckReferencePoseStatus()
        {
            referencePoseStatus = false;
            if (status != Status.WARNING || status != Status.ERROR)
            {
                referencePoseStatus = referencePose != null && !referencePose.IsIdentity();
            }
        }

        /// <summary>
        /// WARNING or READY is accepted only while the status is NONE or READY, and ERROR is
        /// accepted unless the status is already ERROR. Within one check, therefore, the first
        /// warning's text stays until an error replaces it, and the first error's text is final.
        /// For example, a WARNING naming a missing bone followed by an ERROR yields ERROR with the
        /// body-part text. Returns whether the change was applied.
        /// </summary>
        private bool ChangeStatus(Status newStatus, string reason) 
        {
            if (newStatus == Status.WARNING || newStatus == Status.READY)
            {
                if (status != Status.WARNING && status != Status.ERROR)
                {
                    this.status = newStatus;
                    this.statusText = reason;
                    onStatusChanged?.Invoke(this, System.EventArgs.Empty);
                    return true;
                }
            }
            if (newStatus == Status.ERROR)
            {
                if (status != Status.ERROR)
                {
                    this.status = newStatus;
                    this.statusText = reason;
                    onStatusChanged?.Invoke(this, System.EventArgs.Empty);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resets the overall status and gives every base bone a NONE entry, then grades each body
        /// part from HumanoidCharacterMapping. A mapped bone is READY. An unmapped bone in a
        /// required part that has some mapped bone is WARNING. A required part with no mapped bone
        /// raises ERROR.
        /// </summary>
        public void CheckBoneMappingStatus() 
        {
            status = Status.NONE; 
            bonesStatus.Clear();
            foreach (HumanBodyBone bone in new HumanBodyBoneBaseEnumerator())
            {
                bonesStatus.Add(bone, Status.NONE);
            }

            int boneAmountRequired = 0;
            int boneAmountAssigned = 0;

            // Below 61 entries the dictionary has not been filled yet, for example on a new
            // component. Every bone then stays NONE, and the overall status stays NONE.
            if (entitybones.Count < 61)
            {
                return;
            }

            foreach (HumanBodyPart bodyPart in HumanoidCharacterMapping.bodyParts)//Iterate through all humanoid body parts
            {
                // FindIndex returns the position of the first node with a valid reference, or -1,
                // so isBodyPartAssigned is true as soon as any node of the part is mapped.
                int bodyPartNotNullBonesAmount = bodyPart.nodes.FindIndex(x => entitybones.TryGetValue(x, out var buff) && buff.IsValid());
                bool isBodyPartAssigned = bodyPartNotNullBonesAmount >= 0;
                
                //only assess bodyparts that are required
                if (!bodyPart.optional)
                {
                    boneAmountRequired += 1;
                    boneAmountAssigned += isBodyPartAssigned ? 1 : 0;
                }

                foreach (HumanBodyBone bone in bodyPart.nodes)
                {
                    Status newBoneStatus = Status.NONE;
                    if (entitybones.TryGetValue(bone, out var entityReference) && entityReference.IsValid()) //If the entityBones dictionary contains the mapping for the current bone
                    {
                        newBoneStatus = Status.READY; 
                    }
                    else if (isBodyPartAssigned && !bodyPart.optional) //if this bone is not assigned but its body part is
                    { 
                        newBoneStatus = Status.WARNING;
                        ChangeStatus(Status.WARNING, "Bone " + bone + " is not Assigned");
                    }
                    else if (!bodyPart.optional) 
                    {
                        // Only a bone whose ERROR was accepted is marked ERROR. For example, in a
                        // required part with two unmapped nodes and status still below ERROR, the
                        // first node becomes ERROR and the second stays NONE. The same applies to
                        // every later bone once status is ERROR.
                        if (ChangeStatus(Status.ERROR, "Body Part " + bodyPart.bodyPart + " assigment is Required!"))
                        {
                            newBoneStatus = Status.ERROR;
                        }
                    }
                    bonesStatus[bone] = newBoneStatus;
                }
            }

            // READY is set only when no warning or error occurred and every required body part has
            // at least one mapped bone.
            if (status == Status.NONE && boneAmountAssigned == boneAmountRequired)
            {
                ChangeStatus(Status.READY, STATUS_READY);
            }
        }

        /// <summary>
        /// Payload element for SynchronizeMapping. It pairs a bone with the GUID of the entity it
        /// should reference.
        /// </summary>
        [MessagePackObject]
        public struct BoneToEntityReference
        {
            [Key("Bone")]
            public HumanBodyBone bone;
            [Key("EntityReferenceGUID")]
            public Guid entityReferenceGUID;
        }

        /// <summary>
        /// Replaces each listed bone's entry with a new reference built from the GUID, then
        /// resolves it against the owning entity's world. Unlike SetBoneEntityReference, this swaps
        /// the EntityReference object, so code holding the old one does not see the change. Bones
        /// that are not listed are left as they are, and the mapping status is not rechecked.
        /// </summary>
        [Syncable(SYNCHRONIZE_MAPPING)]
        public void SynchronizeMapping(BoneToEntityReference[] boneToEntityReferences)
        {
            foreach (BoneToEntityReference boneToEntityReference in boneToEntityReferences)
            {
                EntityReference newReference = new EntityReference() { entityId = boneToEntityReference.entityReferenceGUID };
                entitybones[boneToEntityReference.bone] = newReference;

                newReference.Deserialize(this.entity.world);
            }
        }

        #region ISynchronizedMemberPathSegment
        /// <summary>
        /// The component's guid is its segment in synchronized member paths.
        /// </summary>
        [IgnoreMember]
        public string PathSegment => guid.ToString();

        /// <summary>
        /// Appends this component's segment to the owning entity's path, so the component needs an
        /// entity before this is read.
        /// </summary>
        [IgnoreMember]
        public string TotalPath => Connection.SerializedPropertyChange.BuildPath(this.entity.TotalPath, this.PathSegment);
        #endregion
    }
}
