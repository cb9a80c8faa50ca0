/*
 * A NewtonComponent-targeted clip that answers actor clip queries with a single layer: the first
 * layer serves as both body and root, and hand, face and device layers are never reported. Snap
 * spacing is reported as unsupported. Keying and unkeying the root transform are handed to
 * ActorClipExtensions together with this clip.
 */
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components;
using MessagePack;

namespace Entities.Animation
{
    [MessagePackObject]
    public class CharacterClip : AnimationClip, IActorClip
    {
        /// <summary>
        /// Snap space is not available: isActive is false and the method returns false.
        /// </summary>
        public bool TryGetIsSnapSpaceActive(out bool isActive)
        {
            isActive = false;
            return false;
        }
        
        /// <summary>
        /// Returns false to signal that there is no value; the out value is assigned only because
        /// an out parameter must be set.
        /// </summary>
        public bool TryGetSnapSpaceValue(out float snapSpaceValue)
        {
            snapSpaceValue = 20f;
            return false;
        }

        public bool IsSnapspacingAllowed()
        {
            return false;
        }
            
        /// <summary>
        /// Returns null when the main target has no entity or that entity lacks a NewtonComponent.
        /// </summary>
        public NewtonComponent GetMainTargetNewton()
        {
            TryGetMainTargetEntityComponent(out NewtonComponent character);
            return character;
        }

        public TimeAction GetActionForPoseCorrection() => null;

        /// <summary>
        /// Expects the clip to already hold at least one layer; the first one serves as the body
        /// layer.
        /// </summary>
        public BaseLayer GetBodyLayer()
        {
            return GetLayers()[0];
        }

        public BaseLayer GetLeftHandLayer()
        {
            return null; 
        }

        public BaseLayer GetRightHandLayer()
        {
            return null;   
        }

        public BaseLayer GetFaceLayer()
        {
            return null;
        }
        
        public bool HasBodyLayer()
        {
            return GetBodyLayer() != null;
        }
        
        public bool HasRightHandLayer()
        {
            return GetRightHandLayer() != null;
        }

        public bool HasLeftHandLayer()
        {
            return GetLeftHandLayer() != null;
        }

        public bool HasFaceLayer()
        {
            return GetFaceLayer() != null;
        }

        public bool HasCoilProLayer()
        {
            return false;
        }

        public bool HasDiagnosticDeviceLayers()
        {
            return false;
        }

        public bool HasAnyLiveDeviceLayers()
        {
            return false;
        }

        /// <summary>
        /// Never creates a layer and ignores both command lists; it just returns the existing first
        /// layer.
        /// </summary>
        public BaseLayer AddRootLayerIfNotExist(List<object> bundledCommands = null, List<object> undoBundledCommands = null)
        {
            return GetRootLayer();
        }       
        
        public BaseLayer GetRootLayer()
        {
            return GetLayers()[0];
        }       
        
        /// <summary>
        /// Returns null when the root layer's action is not a TimeAction.
        /// </summary>
        public TimeAction GetRootAction()
        {
            return GetRootLayer().action as TimeAction;
        }

        public void KeyRootTransform(Vector3 worldPosition, List<object> creationBundledCommands, List<object> editBundledCommands, List<object> undoCreationBundledCommands, List<object> undoEditBundledCommands, bool autoCreate = true)
        {
            ActorClipExtensions.KeyRootTransform(this, worldPosition, creationBundledCommands, editBundledCommands, undoCreationBundledCommands, undoEditBundledCommands, autoCreate);
        }
        
        public void UnKeyRootTransform(List<object> bundledCommands = null, List<object> undoBundledCommands = null)
        {
            ActorClipExtensions.UnKeyRootTransform(this, bundledCommands, undoBundledCommands);
        }
    }
}
