/*
 * Extends the clip contract with actor queries: the main target's newton component, snap-space
 * state and permission, and layers for body, hands, face and root. It also checks for the presence
 * of layers such as the CoilPro, diagnostic and live-device layers, and keys or unkeys the root
 * transform with bundled commands.
 */
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using EntityTypes;


namespace Entities.Animation
{


    public interface IActorClip : IClip
    {
        NewtonComponent GetMainTargetNewton();

        bool TryGetIsSnapSpaceActive(out bool isActive);

        bool TryGetSnapSpaceValue(out float snapSpaceValue);

        bool IsSnapspacingAllowed();

        TimeAction GetActionForPoseCorrection();

        BaseLayer GetBodyLayer();

        BaseLayer GetLeftHandLayer();

        BaseLayer GetRightHandLayer();

        BaseLayer GetFaceLayer();

        bool HasBodyLayer();

        bool HasRightHandLayer();

        bool HasLeftHandLayer();

        bool HasFaceLayer();

        bool HasCoilProLayer();

        bool HasDiagnosticDeviceLayers();

        bool HasAnyLiveDeviceLayers();

        /// <summary>
        /// Both command lists are optional and default to null.
        /// </summary>
        BaseLayer AddRootLayerIfNotExist(List<object> bundledCommands = null,
            List<object> undoBundledCommands = null);

        BaseLayer GetRootLayer();

        TimeAction GetRootAction();

        /// <summary>
        /// Takes separate creation and edit command lists, each with its own undo list; autoCreate
        /// defaults to true.
        /// </summary>
        void KeyRootTransform(Vector3 worldPosition, List<object> creationBundledCommands,
            List<object> editBundledCommands, 
            List<object> undoCreationBundledCommands, List<object> undoEditBundledCommands,
            bool autoCreate = true);

        void UnKeyRootTransform(List<object> bundledCommands = null, List<object> undoBundledCommands = null);
    }
}
