/*
 * Extension methods that link actor entities to character entities and read or change retargeting
 * settings. Link and unlink calls check entity types, then hand the actor's NewtonComponent and
 * the character's AnimatableComponent to the scene. The option-list builders return one entry per
 * candidate, each with a lambda that captures the scene and entities and only acts when invoked
 * later. Settings are read from the RetargetedSkinConfigurationsComponent on the source
 * component's target entity, while writes and float handles go through the scene.
 */
using System;
using System.Collections.Generic;
using Entities;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using EntityTypes.Enums;
using StudioRuntimes.TransformHandles;

namespace StudioRuntimes
{
    public static class StudioRetargetingHelper
    {
        /// <summary>
        /// Names the float settings the scene can hand out change handles for via
        /// GetRetargetingConfigurationFloatHandle.
        /// </summary>
        public enum RetargetingConfigurationFloats
        {
            SHOULDER_HEIGHT,
            SHOULDER_SHIFT,
            NECK_SHIFT,
            ARM_SPREAD,
            ARM_PREROLL
        }

        /// <summary>
        /// Each value maps to one boolean of the configuration in
        /// GetRetargetingConfigurationToggleState.
        /// </summary>
        public enum RetargetingConfigurationToggles
        {
            MIRROR_MESH,
            ROLL_EXTRACTION,
            AIM_FOR_THUMB,
            SHOULDER_ADJUSTMENTS,
            NECK_ADJUSTMENTS,
            ARM_ADJUSTMENTS,
            THUMB_ADJUSTMENTS
        }

        /// <summary>
        /// A menu-style entry: TargetName is the label, RetargetingAction does the work when
        /// invoked, IsAvailable is false for the current link.
        /// </summary>
        public struct RetargetingOptions
        {
            public string TargetName;
            public Action RetargetingAction;
            public bool IsAvailable;
        }

        public static void RetargetActorToCharacter(this IStudioScene scene, Entity actorEntity,
            Entity characterEntity)
        {
            if (actorEntity.GetEntityType() != EntityType.actor)
            {
                throw new InvalidOperationException("Entity " + actorEntity.name + " is not an Actor entity");
            }

            if (characterEntity.GetEntityType() != EntityType.character)
            {
                throw new InvalidOperationException("Entity " + characterEntity.name + " is not a Character entity");
            }

            // The AnimatableComponent is searched in the character's children, not only on the
            // root entity.
            var targetCharacter = characterEntity.GetComponentInChildren<AnimatableComponent>();
            
            scene.AddCustomCharacterRetargeting(actorEntity.GetComponent<NewtonComponent>(), targetCharacter);
        }

        public static void DetachActorFromCharacter(this IStudioScene scene, Entity actorEntity)
        {
            if (actorEntity.GetEntityType() != EntityType.actor)
            {
                throw new InvalidOperationException("Entity " + actorEntity.name + " is not an Actor entity");
            }

            // Detaching requires an existing link; an unlinked actor throws instead of doing
            // nothing.
            if (!actorEntity.IsRetargetedToCharacter(out _))
            {
                throw new InvalidOperationException("Actor " + actorEntity.name + " is not retargeted to a Character");    
            }
            
            scene.RemoveCustomCharacterRetargeting(actorEntity.GetComponent<NewtonComponent>());
        }

        public static List<RetargetingOptions> GetRetargetingActionsForActor(this IStudioScene scene,
            Entity actorEntity)
        {
            if (actorEntity.GetEntityType() != EntityType.actor)
            {
                throw new InvalidOperationException("Entity " + actorEntity.name + " is not an Actor entity");
            }
            
            // The current link is read once, so every option reflects the state at the time the
            // list was built.
            var isRetargetedToACharacter = actorEntity.IsRetargetedToCharacter(out var currentRetargetedCharacter);
            
            List<RetargetingOptions> retargetingActions = new List<RetargetingOptions>();
            foreach (var entity in scene.world.GetCharacters())
            {
                // Example: actor linked to B among characters A, B, C gives A and C available with
                // a retarget action, and B unavailable with an action that detaches.
                bool isAlreadyRetargeted = isRetargetedToACharacter && currentRetargetedCharacter == entity;
                retargetingActions.Add(new RetargetingOptions()
                {
                    TargetName = entity.name,
                    RetargetingAction = () =>
                    {
                        if (isAlreadyRetargeted)
                        {
                            scene.DetachActorFromCharacter(actorEntity);
                        }
                        else
                        {
                            scene.RetargetActorToCharacter(actorEntity, entity);
                        }
                    },
                    IsAvailable = !isAlreadyRetargeted
                });
            }

            return retargetingActions;
        }

        public static List<RetargetingOptions> GetRetargetingActionsForCharacter(this IStudioScene scene,
            Entity characterEntity, out Entity currentRetargetedActor)
        {
            if (characterEntity.GetEntityType() != EntityType.character)
            {
                throw new InvalidOperationException("Entity " + characterEntity.name + " is not a Character entity");
            }
            var retargetingActions = new List<RetargetingOptions>();
            currentRetargetedActor = null;
            
            foreach (var entity in scene.world.GetActors())
            {
                // When a clip is active, actors not in that clip are left out; with no active clip
                // every actor is listed.
                if (scene.world.TryGetActiveClip(out IClipPlayer clip) && !clip.IsEntityWithGuidInClip(entity.guid))
                {
                    continue;
                }
                
                if (characterEntity.IsRetargetedToActor(entity))
                {
                    // If several actors are linked, the out value ends as the last one found.
                    currentRetargetedActor = entity;
                }
                retargetingActions.Add(new RetargetingOptions()
                {
                    TargetName = entity.name,
                    RetargetingAction = () =>
                    {
                        // Looked up when the action runs, not when the list is built; this action
                        // only adds a link and has no detach branch.
                        var targetCharacter = characterEntity.GetComponentInChildren<AnimatableComponent>();
                        
                        scene.AddCustomCharacterRetargeting(entity.GetComponent<NewtonComponent>(), targetCharacter);
                    },
                    IsAvailable = currentRetargetedActor != entity
                });
            }

            return retargetingActions;
        }

        public static RetargetedSkinConfigurationsComponent GetRetargetingComponent(this
        RetargetedSkinSourceComponent retargetedSkinSourceComponent)
        {
            // The configuration lives on the entity of the source component's target, reached via
            // target.component.entity.
            var retargetComponent =
                retargetedSkinSourceComponent.target.component.entity.GetComponent<
                    RetargetedSkinConfigurationsComponent>();
            if (retargetComponent == null)
            {
                throw new InvalidOperationException(
                    $"the retarget character doesnt have a {typeof(RetargetedSkinConfigurationsComponent)} component");
            }

            return retargetComponent;
        }

        public static bool GetRetargetingConfigurationToggleState(this RetargetedSkinSourceComponent
            retargetedSkinSourceComponent, RetargetingConfigurationToggles toggle)
        {
            var retargetingConfig =
                retargetedSkinSourceComponent.GetRetargetingComponent().configurations;

            switch (toggle)
            {
                case RetargetingConfigurationToggles.MIRROR_MESH:
                    return retargetingConfig.Mirror;
                case RetargetingConfigurationToggles.ROLL_EXTRACTION:
                    return retargetingConfig.UseRollExtraction;
                case RetargetingConfigurationToggles.AIM_FOR_THUMB:
                    return retargetingConfig.UseAimForThumb;
                case RetargetingConfigurationToggles.SHOULDER_ADJUSTMENTS:
                    return retargetingConfig.ApplyShoulderAdjustments;
                case RetargetingConfigurationToggles.NECK_ADJUSTMENTS:
                    return retargetingConfig.ApplyNeckAdjustments;
                case RetargetingConfigurationToggles.ARM_ADJUSTMENTS:
                    return retargetingConfig.ApplyArmAdjustments;
                case RetargetingConfigurationToggles.THUMB_ADJUSTMENTS:
                    return retargetingConfig.ApplyThumbAdjustments;
                default:
                    // Reached only for values outside the enum, such as a cast integer.
                    throw new NotImplementedException(toggle.ToString());
            }
        }

        public static void SetRetargetingConfigurationToggleState(this RetargetedSkinSourceComponent
                retargetedSkinSourceComponent, IStudioScene scene, RetargetingConfigurationToggles type,
            bool state)
        {
            // Resolving the configuration component first means a missing one throws
            // InvalidOperationException before the scene is called.
            scene.ChangeRetargetingConfigurationToggleState(retargetedSkinSourceComponent.GetRetargetingComponent(), type, state);
        }

        public static IFloatChangeHandle
            GetRetargetingConfigurationFloatHandle(this RetargetedSkinSourceComponent
                retargetedSkinSourceComponent, IStudioScene scene, RetargetingConfigurationFloats type)
        {
            return scene.RequestHandleForRetargetingConfigurationFloatValue(retargetedSkinSourceComponent.GetRetargetingComponent(), type);
        }
    }
}
