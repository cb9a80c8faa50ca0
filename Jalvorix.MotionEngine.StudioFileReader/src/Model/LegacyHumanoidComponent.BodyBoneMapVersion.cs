/*
 * Adapts a humanoid component to IHumanoidComponent, keeping the converted entity that owns it and
 * a map from body bone to record. BodyBones is not stored: it is computed by
 * BodyBoneMap.FromEntityTransformMap from that map on every read.
 */
using Jalvorix.MotionEngine.StudioModel;
using EntityTypes.Animation;
using Entities;
using System.Runtime.CompilerServices;
using Entities.Animation.ClipPlayer;

namespace Jalvorix.MotionEngine.StudioFileReader.Model
{
    internal class LegacyHumanoidComponent : IHumanoidComponent
    {
        internal readonly LegacyEntity _owner;
        internal readonly Entities.Components.HumanoidComponent _humanoidComponent;

        private readonly Dictionary<HumanBodyBone, IEntityRecord> bodyBones = new Dictionary<HumanBodyBone, IEntityRecord>();

        /// <exception cref="ArgumentNullException"></exception>
        public LegacyHumanoidComponent(LegacyEntity owner, Entities.Components.HumanoidComponent humanoidComponent)
        {
            // Both arguments are required; a null throws ArgumentNullException.
            ArgumentNullException.ThrowIfNull(owner, nameof(owner));
            ArgumentNullException.ThrowIfNull(humanoidComponent, nameof(humanoidComponent));

            _owner = owner;
            _humanoidComponent = humanoidComponent;
        }

        public IEntity Owner => _owner;

        public Dictionary<HumanBodyBone, IEntity> BodyBones => BodyBoneMap.FromEntityTransformMap<LegacyEntity>(bodyBones);
    }
}
