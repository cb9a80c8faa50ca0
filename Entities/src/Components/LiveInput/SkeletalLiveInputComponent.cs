/*
 * Holds the saved state of a skeletal live input device: a bone map, references to a humanoid and
 * to two SkeletalFrameComponents, a world scale and a ground level. It also holds runtime-only
 * foot contact flags and footlock generators. MessagePack stores only the keyed members. The three
 * component references are resolved against the entity's world in OnDeserialize, so they are
 * usable only after that call. CreateNewLiveAction connects a SkeletalLiveAction to the entity's
 * AnimatableComponent under the "Skeletal" key.
 */
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Character;
using Entities.Components.Animation;
using Entities.Components.Reference;
using EntityTypes;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Helper;
using EntityTypes.Tools;
using MessagePack;
using System.Numerics;
using System.Diagnostics;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using System.Buffers;
using EntityMathematics.Extensions;
using Entities.Persistence.Notifications;
namespace Entities.Components.LiveInput
{
    [MessagePackObject(false)]
    public class SkeletalLiveInputComponent : BaseLiveInputComponent
    {
        public const string DEFINITION_FRAME_ENTITY_NAME = "definitionFrame";
        public const string DYNAMIC_FRAME_ENTITY_NAME = "dynamicFrame";

        #region Variables

        [Key("skeletalBoneMap")]
        internal SkeletalBoneMap boneMap { get; set; }

        [Key("humanoid")]
        internal ComponentReference<HumanoidComponent> humanoid { get; set; } = new ComponentReference<HumanoidComponent>();

        [Key("definitionFrameHash")]
        internal LiveHierarchyHash definitionFrameHash { get; set; }

        /// <summary>
        /// Marked IgnoreMember, so this is not saved and starts again at -1 on every constructed or
        /// deserialized instance.
        /// </summary>
        [IgnoreMember]
        internal int latestDefinitionIndex { get; set; } = -1;

        /// <summary>
        /// The stored key is "staticFrame", not the property name, so changing that string would
        /// stop existing saved data from filling this reference.
        /// </summary>
        [Key("staticFrame")]
        internal ComponentReference<SkeletalFrameComponent> definitionFrame { get; set; } = new ComponentReference<SkeletalFrameComponent>();

        [Key("dynamicFrame")]
        internal ComponentReference<SkeletalFrameComponent> dynamicFrame { get; set; } = new ComponentReference<SkeletalFrameComponent>();

        [Key("WorldScale"), ExposedProperty("World Scale", false, false)]
        public float worldScale { get; internal set; } = 1.0f;

        /// <summary>
        /// Not serialized, so footlock calculation is switched back on whenever the component is
        /// rebuilt from saved data.
        /// </summary>
        [IgnoreMember, ExposedProperty("Calculate Footlocks", false, false)]
        public bool doCalculateFootlocks { get; set; } = true;

        [IgnoreMember, ExposedProperty("Debug Draw", false, false)]
        public bool debugDraw = false;

        /// <summary>
        /// Both foot contact flags are runtime-only outputs: IgnoreMember keeps them out of saved
        /// data, and they can be driven as animation targets.
        /// </summary>
        [IgnoreMember][ExposedProperty("Left Foot Contact", false, false),AnimationTarget("left_foot_contact", true, false, true)]
        public bool left_foot_contact { get; internal set; } = default;

        [IgnoreMember][ExposedProperty("Right Foot Contact", false, false), AnimationTarget("right_foot_contact", true, false, true)]
        public bool right_foot_contact { get; internal set; } = default;

        [Key("groundLevel")][ExposedProperty("Ground Level", false, false)]
        public float groundLevel { get; internal set; } = default;

        #endregion

        [IgnoreMember]
        internal Vector3 _prevHipsPos;

        [IgnoreMember]
        private FootlocksGenerator _leftFootlocks;
        [IgnoreMember]
        private FootlocksGenerator _rightFootlocks;

        public const string ANIMATABLE_KEY = "Skeletal";
        [IgnoreMember]
        public override string animatableKey => ANIMATABLE_KEY;

        [IgnoreMember]
        public override string FriendlyName => "Skeletal Live Input";

        public void SetWorldScale(float value)
        {
            worldScale = value;
        }

        public void SetBoneMap(SkeletalBoneMap boneMap)
        {
            // Stores the result of Clone rather than the caller's instance; the as-cast gives null
            // if Clone returns something that is not a SkeletalBoneMap.
            this.boneMap = boneMap.Clone() as SkeletalBoneMap;
        }

        [SerializationConstructor]
        public SkeletalLiveInputComponent() : base() { }
        public SkeletalLiveInputComponent(int pluginID, string deviceID) : base(pluginID, deviceID) { }

        /// <summary>
        /// The generators are created on first request and reused after that, so any state they
        /// hold carries across calls. Left and right differ only in the boolean argument. Because
        /// they are not serialized, they are created again after deserialization.
        /// </summary>
        public void GetFootlocksGenerators(out FootlocksGenerator leftFoot, out FootlocksGenerator rightFoot)
        {
            if (_leftFootlocks == null)
                _leftFootlocks = new FootlocksGenerator(-0.1f, true);

            if (_rightFootlocks == null)
                _rightFootlocks = new FootlocksGenerator(-0.1f, false);

            leftFoot = _leftFootlocks;
            rightFoot = _rightFootlocks;
        }

        #region CreateLiveAction

        public override BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer sensorHubFrameBuffer)
        {
            var targetEntity = entity;
            var animatableComp = targetEntity.GetComponent<AnimatableComponent>();

            // The plugin ID comes from the frame buffer, not from this component. The
            // AnimatableComponent is set as the live target here and registered below under the
            // same key.
            SkeletalLiveAction action = new SkeletalLiveAction(targetEntity.name, DeviceID, sensorHubFrameBuffer.pluginID) {
                liveTargetReference = { component = animatableComp },
            };

            action.AddReference(ANIMATABLE_KEY, animatableComp);
            action.liveTargetReferenceKey = ANIMATABLE_KEY;


            // Called last, after the reference and its key are in place.
            action.InitializeConstraints(ANIMATABLE_KEY, this, null);

            return action;
        }

        #endregion

        public override void OnDeserialize()
        {
            // Needs entity and entity.world to be set, because each reference is resolved in that
            // world.
            humanoid.Deserialize(entity.world);
            definitionFrame.Deserialize(entity.world);
            dynamicFrame.Deserialize(entity.world);
        }
    }
}
