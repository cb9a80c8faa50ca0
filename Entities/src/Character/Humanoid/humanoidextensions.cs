/*
 * Extension helpers for humanoids. One copies one humanoid's bone proportions onto another and
 * stores the result as the new reference pose. One builds a map from bone entity GUIDs to names
 * taken from an embedded JSON skeleton template. One checks, per type of character view, whether
 * the minimal set of bones is mapped. A shared static logger reports missing template names.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Entities.Abstractions.Helper;
using Entities.Character.Humanoid.CharacterRepresentation;
using static Entities.Character.Humanoid.CharacterRepresentation.BaseDirectCharacterRepresentation;
using static Entities.Character.Humanoid.CharacterRepresentation.HumanIKCharacterRepresentation;
using static Entities.Character.Humanoid.CharacterRepresentation.UnrealEngineCharacterRepresentation;
using Entities.Components;

using EntityMathematics.Extensions;

using EntityResources = EntitiesResources;
using EntityTypes.Animation;

using Newtonsoft.Json;

using Serilog;

namespace Entities.Character.Humanoid
{
	public static class HumanoidExtensions
    {
        public static void CopySkeletonSizeOf(this HumanoidComponent target, HumanoidComponent source, bool scaleHead = true)
        {
            if (source == null || target == source)
            {
                return;
            }
            // Both humanoids are reset to their reference poses, so positions are copied from rest
            // poses rather than from the current animation. The hips must be mapped on both,
            // because they are used without a null check.
            target.RestoreToReferencePose();
            source.RestoreToReferencePose();

            target.hip.entity.transform.SetModelPosition(source.hip.entity.transform.modelPosition);
            var targetRootTransform = target.GetBoneEntity(HumanBodyBone.Hips).transform;
            var sourceRootTransform = source.GetBoneEntity(HumanBodyBone.Hips).transform;

            for (int i = 0; i < (int)HumanBodyBone.LastBone; i++)
            {
                var bone = (HumanBodyBone)i;

                var targetTransform = target.GetBoneEntity(bone)?.transform;
                var sourceTransform = source.GetBoneEntity(bone)?.transform;

                if (targetTransform != null && sourceTransform != null)
                {
                    var posOffsetComponent = targetTransform.entity.GetComponent<PositionOffsetComponent>();

                    if (posOffsetComponent == null)
                    {
                        // Bones without an offset component copy the source's model position
                        // directly.
                        targetTransform.SetModelPosition(sourceTransform.modelPosition);
                    }
                    else
                    {
                        // For offset bones, the world position is the source bone's position
                        // relative to the source hips, plus the component's local position,
                        // re-anchored at the target hips.
                        var wPosition = (sourceTransform.position - sourceRootTransform.position + posOffsetComponent.LocalPosition);
                        wPosition += targetRootTransform.position;

                        targetTransform.SetWorldPosition(wPosition);
                    }

                    if (bone == HumanBodyBone.Head && scaleHead)
                    { //For higher bodies, rescale head to avoid go under neck/chest
                        var targetHeadLossyScale = targetTransform.lossyScale.X;
                        var sourceHeadLossyScale = sourceTransform.lossyScale.X;
                        // Example: a target head lossy scale of 2 against a source scale of 1
                        // gives 2, so the local scale is halved and the target head's lossy scale
                        // drops to 1, as long as its parent's scale is unchanged.
                        var targetRedefDir = 1f / sourceHeadLossyScale * targetHeadLossyScale;
                        targetTransform.localScale /= targetRedefDir;
                    }
                }
            }

            // The adjusted positions and head scale become the target's new reference pose.
            target.SetAsReferencePose();
        }

        public static void MapSkeletonTemplate(this HumanoidComponent humanoid, EntityResources.SkeletonTemplateResource.SkeletonTemplateType templateTarget, Dictionary<Guid, string> map)
        {
            // The template bytes are decoded as ASCII text and parsed as a flat JSON object of
            // string pairs.
            var giFile = EntityResources.SkeletonTemplateResource.GetSkeletonTemplate(templateTarget);
            var giFileResource = Encoding.ASCII.GetString(giFile);

            var unmappedDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(giFileResource);

            var reparsedMap = new Dictionary<string, string>();

            foreach (var entity in unmappedDictionary)
            {
                if (entity.Value.Length == 0 || entity.Key.Length == 0)
                {
                    continue;
                }

                // The JSON is inverted so that its values, which are bone enum names or "ROOT",
                // become keys. Example: {"tmplHips":"Hips"} becomes Hips → tmplHips. An entry with
                // an empty side is skipped, and two entries with the same value make Add throw.
                reparsedMap.Add(entity.Value, entity.Key);
            }

            if (reparsedMap.ContainsKey("ROOT"))
            {
                var rootEntity = humanoid.GetBoneEntity(HumanBodyBone.Hips).parent;
                if (rootEntity != null)
                {
                    // The "ROOT" name goes to the hips' parent entity when that parent exists.
                    map.Add(rootEntity.guid, reparsedMap["ROOT"]);
                }
            }

            // Only bones the humanoid has mapped are looked up. The caller's map must not already
            // hold these GUIDs, because Add throws on a duplicate key.
            for (int i = 0; i < (int)HumanBodyBone.LastBone; i++)
            {
                var bone = (HumanBodyBone)i;
                if (humanoid.GetBoneEntity(bone) != null)
                {
                    string boneName = Enum.GetName(typeof(HumanBodyBone), bone);

                    if (reparsedMap.ContainsKey(boneName))
                    {
                        var mappedName = reparsedMap[boneName];

                        map.Add(humanoid.GetBoneEntity(bone).guid, mappedName);
                    }
                    else
                    {
                        _logger.Warning($"Missing mapped name for the bone {boneName}");
                    }
                }
            }
        }

        /// <summary>
        /// Indicates whether there are minimal mapping for the specified character view (HumanIK-based).
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="NotSupportedException"></exception>
        public static bool AreRequiredBonesMapped(this ICharacterView characterView)
        {
            if(characterView is null)
                throw new ArgumentNullException(nameof(characterView));

            // The required bones differ by view type: the custom view also needs UpperNeck, while
            // the HumanIK and Unreal views need an end of spine. With && short-circuiting,
            // TryGetEndOfSpine runs only after the bone checks pass.
            switch(characterView)
            {
                case HumanIKCharacterRepresentationView v:
                    return
                    v.IsBoneMapped(HumanIKBone.Hips) && v.IsBoneMapped(HumanIKBone.Spine) && v.IsBoneMapped(HumanIKBone.Neck) && v.IsBoneMapped(HumanIKBone.Head) &&
                    v.TryGetEndOfSpine(out var _);
                case CustomCharacterRepresentationView v:
					return
                    v.IsBoneMapped(HumanBodyBone.Hips) && v.IsBoneMapped(HumanBodyBone.Spine) && v.IsBoneMapped(HumanBodyBone.Neck) && v.IsBoneMapped(HumanBodyBone.UpperNeck) && v.IsBoneMapped(HumanBodyBone.Head);
				case UnrealEngineV5CharacterRepresentationView v:
					return
                        v.IsBoneMapped(Bones.pelvis) && v.IsBoneMapped(Bones.spine_01) && v.IsBoneMapped(Bones.neck_01) && v.IsBoneMapped(Bones.head) &&
						v.TryGetEndOfSpine(out var _);
				default:
					throw new NotSupportedException($"Unsupported type of {nameof(ICharacterView)} '{characterView.GetType()}'");
			}
        }

        /// <summary>
        /// Used by MapSkeletonTemplate to warn about bones that the template does not name.
        /// </summary>
        public static readonly ILogger _logger = Logger.GetLogger().ForContext(typeof(HumanoidExtensions));
    }
}
