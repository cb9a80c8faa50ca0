/*
 * Extension methods on Entity that choose an editing handle for moving, rotating or scaling it.
 * TryRequestTransformHandle sends each TransformType to one of three per-kind methods. Each of
 * those methods reads the entity type and, where it matters, whether a Coil Pro is attached,
 * whether the world has an active clip and whether a custom character is retargeted to an actor.
 * Each then fills at most one of its two out values and reports success only by whether a handle
 * was built. Every handle built here receives the caller's command stack and the entity's
 * transform.
 */
using Entities;
using Entities.Animation.ClipPlayer;
using Entities.Animation;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Helper;
using EntityMathematics;
using EntityTypes.Enums;
using System;
using System.Numerics;
using StudioRuntimes.TransformHandles.Position;
using StudioRuntimes.TransformHandles.Scale;
using StudioRuntimes.TransformHandles.Rotation;
using EntitiesUserFunctions.Commands.Transform;

namespace StudioRuntimes.TransformHandles
{
    public static class TransformHandleFactory
    {
        /// <summary>
        /// Scale is limited to 0.1 to 10 on every axis by the scale handles.
        /// </summary>
        public static readonly Vector3 MIN_TRANSFORM_SCALE = new Vector3(0.1f);
        /// <summary>
        /// The Vector3(float) constructor copies the value into X, Y and Z, so both limits are
        /// uniform across all three axes.
        /// </summary>
        public static readonly Vector3 MAX_TRANSFORM_SCALE = new Vector3(10f);

        /// <summary>
        /// The switch expression passes the out parameters straight through, so the caller sees
        /// exactly what the chosen per-kind method wrote.
        /// </summary>
        public static bool TryRequestTransformHandle(this Entity entity, TransformType type, IStudioCommandStack commandStack, out ITransformHandle handle, out string unavailableReason)
        {
            // Unknown transform types throw, while known types that an entity cannot use return
            // false.
            return type switch
            {
                TransformType.Position => entity.TryRequestPositionHandle(commandStack, out handle, out unavailableReason),
                TransformType.Rotation => entity.TryRequestRotationHandle(commandStack, out handle, out unavailableReason),
                TransformType.Scale => entity.TryRequestScaleHandle(commandStack, out handle, out unavailableReason),
                _ => throw new NotImplementedException(type.ToString()),
            };
        }

        /// <summary>
        /// Chooses the position handle for the entity type. The result is false with a null handle
        /// when moving is not allowed, and unavailableReason explains why when it is set.
        /// </summary>
        public static bool TryRequestPositionHandle(this Entity entity, IStudioCommandStack commandStack, out ITransformHandle handle, out string unavailableReason)
        {
            // Both outputs start as null. A type the switch does not list, or a branch that only
            // sets a reason, therefore reaches the final check with no handle and returns false.
            handle = null;
            unavailableReason = null;

            var entityType = EntityTypeHelper.GetEntityType(entity);
            switch (entityType)
            {
                case EntityType.Actor:
                    // A Coil Pro attachment blocks moving before anything else. Only after that is
                    // checked does an active clip that targets this actor move its root offset
                    // instead of its transform.
                    if (CoilProHelper.IsCoilProAttached(entity.GetComponent<NewtonComponent>(), out _))
                    {
                        unavailableReason = "Cannot move a Coil Pro-driven Actor.";
                    }
                    else if (entity.world.TryGetActiveClip(out IClipPlayer clipPlayer) &&
                             ClipPlayerHelper.TryGetClipWithTargetEntity(clipPlayer, entity, out ActorClip clip))
                    {
                        handle = new ActorRootOffsetPositionHandle(commandStack, entity.transform, clip);
                    }
                    else
                    {
                        // These are the same arguments the Generic case uses, so an actor with no
                        // Coil Pro and no clip targeting it moves like any generic entity.
                        handle = new TransformPositionHandle<TransformPositionCommand>(commandStack, entity.transform, true, false);
                    }
                    break;
                case EntityType.CustomCharacter:
                    // A retargeted character is moved by an offset handle that also takes the
                    // paired actor and its retargeted skin configurations. An unpaired one uses
                    // the unpaired offset component instead.
                    if (RetargetingHelper.IsRetargetedToActor(entity, out Entity pairActor))
                    {
                        handle = new CustomCharacterPositionOffsetHandle(commandStack, entity.transform, pairActor, entity.GetComponent<RetargetedSkinConfigurationsComponent>());
                    }
                    else
                    {
                        handle = new CustomCharacterUnpairedPositionOffsetHandle(commandStack, entity.transform, entity.GetComponent<UnpairedRetargetedSkinOffsetComponent>());
                    }
                    break;
                case EntityType.CoilProWS:
                {
                    // Unlike the actor case, any active clip blocks the move here, whether or not
                    // that clip targets this Coil Pro.
                    if (entity.world.TryGetActiveClip(out _))
                    {
                        unavailableReason = "Currently not possible to move a Coil Pro in a recorded clip";
                    }
                    else
                    {
                        handle = new CoilProPositionHandle(commandStack, entity.transform, entity.GetComponent<CoilProComponent>());
                    }
                    break;
                }
                // Entity types not listed here get no handle and no reason.
                case EntityType.Generic:
                    handle = new TransformPositionHandle<TransformPositionCommand>(commandStack, entity.transform, true, false);
                    break;
            }

            // False comes in two forms: a blocked case sets a reason, while an unlisted type
            // leaves the reason null. Callers can use this to tell "not allowed right now" apart
            // from "not supported".
            return handle != null;
        }

        /// <summary>
        /// Same rules as position, except that actors with no Coil Pro always use a plain rotation
        /// handle, whether or not a clip is active.
        /// </summary>
        public static bool TryRequestRotationHandle(this Entity entity, IStudioCommandStack commandStack, out ITransformHandle handle, out string unavailableReason)
        {
            handle = null;
            unavailableReason = null;

            var entityType = EntityTypeHelper.GetEntityType(entity);
            switch (entityType)
            {
                case EntityType.Actor:
                    if (CoilProHelper.IsCoilProAttached(entity.GetComponent<NewtonComponent>(), out _))
                    {
                        unavailableReason = "Cannot rotate a Coil Pro-driven Actor.";
                    }
                    else
                    {
                        handle = new TransformRotationHandle<TransformRotationCommand>(commandStack, entity.transform, true, false);
                    }
                    break;
                // A custom character rotates through the plain transform handle whether or not it
                // is retargeted, unlike its position and scale handles.
                case EntityType.CustomCharacter:
                    handle = new TransformRotationHandle<TransformRotationCommand>(commandStack, entity.transform, true, false);
                    break;
                case EntityType.CoilProWS:
                    {
                        // As with position, any active clip in the world blocks the rotation,
                        // whatever that clip targets.
                        if (entity.world.TryGetActiveClip(out _))
                        {
                            unavailableReason = "Currently not possible to rotate a Coil Pro in a recorded clip";
                        }
                        else
                        {
                            handle = new TransformRotationHandle<TransformRotationCommand>(commandStack, entity.transform, true, false);
                        }
                        break;
                    }
                case EntityType.Generic:
                    handle = new TransformRotationHandle<TransformRotationCommand>(commandStack, entity.transform, true, false);
                    break;
            }

            // Every listed type except a blocked Actor or CoilProWS ends with a handle, so a false
            // result here means either a reason was set or the type is unlisted.
            return handle != null;
        }

        /// <summary>
        /// Scaling is only offered for Generic and CustomCharacter entities. For other types it
        /// returns false with no reason.
        /// </summary>
        public static bool TryRequestScaleHandle(this Entity entity, IStudioCommandStack commandStack, out ITransformHandle handle, out string unavailableReason)
        {
            handle = null;
            unavailableReason = null;

            var entityType = EntityTypeHelper.GetEntityType(entity);

            switch (entityType)
            {
                case EntityType.Generic:
                    handle = new TransformScaleHandle<TransformScaleCommand>(commandStack, entity.transform, true, false);
                    break;
                case EntityType.CustomCharacter:
                    // The paired actor is discarded, because only the retargeting check matters
                    // here. Only a retargeted character gets the handle that takes the retargeted
                    // skin configurations.
                    if (RetargetingHelper.IsRetargetedToActor(entity, out Entity _))
                    {
                        handle = new CustomCharacterScaleHandle(commandStack, entity.transform, entity.GetComponent<RetargetedSkinConfigurationsComponent>());
                    }
                    else
                    {
                        handle = new TransformScaleHandle<TransformScaleCommand>(commandStack, entity.transform, true, false);
                    }
                    break;
            }

            // Actor and CoilProWS entities never match this switch. They always return false with
            // a null reason, so they cannot be scaled at all.
            return handle != null;
        }
    }
}
