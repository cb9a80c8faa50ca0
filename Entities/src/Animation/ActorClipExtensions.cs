/*
 * Shared helpers that create and key the actor's root layer for clips implementing IActorClip.
 * AddRootLayer builds a TimeAction layer aimed at the main target and inserts it first.
 * KeyRootTransform can make sure that layer exists, then moves the root and keys its local
 * position, and UnKeyRootTransform removes that key. Each path records its changes in the caller's
 * command and undo lists.
 */
using System;
using System.Collections.Generic;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components;

namespace Entities.Animation
{
    public static class ActorClipExtensions
    {
        public static BaseLayer AddRootLayer<T>(T actorClip, List<object> bundledCommands, List<object> undoBundledCommands) where T : BaseClip, IActorClip
        {
            // Throws ArgumentNullException, with a message that names the clip, when the clip has
            // no Newton main target.
            var mainTargetNewton = actorClip.GetMainTargetNewton() ?? throw new ArgumentNullException("A live action clip " + actorClip.name + " doesn't have a main target");

            TimeAction action = new TimeAction {name = "Root Layer"};
            var layer = new TimeActionInstanceLayer(action);
            layer.SetMainTarget(mainTargetNewton.animatableComponent);
        
            // Seeds the new action with the current entity and humanoid-mesh visibility values,
            // keyed on "*MainTarget*".
            action.ClearAndKeyProperty(mainTargetNewton.animatableComponent.entityVisibilityState, mainTargetNewton.animatableComponent,
                "*MainTarget*", "entityVisibilityState");
            action.ClearAndKeyProperty(mainTargetNewton.animatableComponent.HumanoidMeshVisibilityState, mainTargetNewton.animatableComponent,
                "*MainTarget*", "HumanoidMeshVisibilityState");
            // Index 0 puts the new layer first in layer order.
            return actorClip.InsertLayer(0, layer, bundledCommands, undoBundledCommands);

        }
        
        public static void KeyRootTransform(IActorClip actorClip, System.Numerics.Vector3 worldPosition, List<object> creationBundledCommands, List<object> editBundledCommands,
            List<object> undoCreationBundledCommands, List<object> undoEditBundledCommands, bool autoCreate = true)
        {
            var newton = actorClip.GetMainTargetNewton();
            
            if (newton == null)
                return;
            
            // With autoCreate false and no existing root layer, the lookup below throws instead.
            if (autoCreate) 
                actorClip.AddRootLayerIfNotExist(creationBundledCommands, undoCreationBundledCommands);

            // The cast throws InvalidCastException if the root layer's action is not a TimeAction.
            var rootAction = (TimeAction)(actorClip.GetRootLayer() ?? throw new ArgumentNullException("KeyRootTransform, failed to get a root layer")).action;
            var rootTransform = newton.entity.root.transform;
            // The root is moved first, so the keyed localPosition is the local value that
            // worldPosition gives under the current parent.
            rootTransform.SetWorldPosition(worldPosition);
            rootTransform.KeyThis("localPosition", rootAction, "*MainTarget*", creationBundledCommands, editBundledCommands, undoCreationBundledCommands, undoEditBundledCommands);
        }

        /// <summary>
        /// Unlike KeyRootTransform, this never creates the root layer and throws when none exists.
        /// </summary>
        public static void UnKeyRootTransform(IActorClip actorClip, List<object> bundledCommands, List<object> undoBundledCommands)
        {
            var newton = actorClip.GetMainTargetNewton();
            
            if (newton == null)
                return;
            
            TimeAction rootAction = (TimeAction)(actorClip.GetRootLayer() ?? throw new ArgumentNullException("KeyRootTransform, failed to get a root layer")).action;
            TransformComponent rootTransform = newton.entity.root.transform;
            rootTransform.UnKeyThis("localPosition", rootAction, "*MainTarget*", bundledCommands, undoBundledCommands);
        }
    }
}
