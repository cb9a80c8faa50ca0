using System;
using Entities.Components.Locomotion;
using System.Collections.Generic;
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Connection;
using Entities.Helper;
using Entities.Animation;
using EntityTypes;

namespace EntitiesUserFunctions.Commands
{
    /// <summary>
    /// This command's only purpose is to replace up to 4 commands that would be required for upgrading foot locomotion.
    /// The bundled command calls all of them as one.
    /// </summary>
    public class LocomotionFootlocksUpgradeCommand : ICommand
    {
        /// <summary>
        /// The layer is fixed at construction; each step re-reads its target entity and its
        /// TimeAction.
        /// </summary>
        readonly BaseLayer layer;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        /// <summary>
        /// Left and right foot-lock curves as they were before Do. Undo restores them; Redo leaves
        /// them alone.
        /// </summary>
        FloatCurve[] storageCurves = new FloatCurve[2];
        public LocomotionFootlocksUpgradeCommand(BaseLayer layer)
        {
            this.layer = layer ?? throw new ArgumentNullException(nameof(layer));

            storageCurves[0] = new FloatCurve(numberOfKeys: 0, keyType: CurveKeyType.SMALL_BYTE, offsetStartTime: TimeLong.zero);

            storageCurves[1] = new FloatCurve(numberOfKeys: 0, keyType: CurveKeyType.SMALL_BYTE, offsetStartTime: TimeLong.zero);

            // The bundle holds several path and value pairs, so the command's own path is only a
            // shared prefix.
            doPath = undoPath = "MultiplePropertiesPrefix";
        }

        public bool Do()
        {
            /*
             * Assumptions made:
             * target entity is valid (including cinema, brain, level, etc.)
             * target entity has a newton component
             * given layer's action is a TimeAction instance
             * layer's action's type is locomotion.XXX
             */
            if (!layer.TryGetMainTargetEntityComponent(out NewtonComponent newtonComponent))
                return false;

            if (!(layer.action is TimeAction ta))
                return false;

            // Save existing curves
            newtonComponent.CopyFootLocksCurves(ta, false, false, storageCurves[0], storageCurves[1]);

            // Must come after the storage copy above, or the saved state would already be
            // overwritten.
            newtonComponent.CopyFootLocksCurves(ta, true, true, null, null);

            doValues = CreateBundledCommandsForFootCurves(newtonComponent, ta).ToArray();
            return true;
        }

        public bool Redo()
        {
            if (!layer.TryGetMainTargetEntityComponent(out NewtonComponent newtonComponent))
                return false;

            if (!(layer.action is TimeAction ta))
                return false;

            // Storage is not refilled here, so Undo still returns to the state before the first
            // Do.
            newtonComponent.CopyFootLocksCurves(ta, true, true, null, null);

            doValues = CreateBundledCommandsForFootCurves(newtonComponent, ta).ToArray();

            return true;
        }

        public bool Undo()
        {
            /*
             * Assumptions made:
             * target entity is valid (including cinema, brain, level, etc.)
             * target entity has a newton component
             * given layer's action is a TimeAction instance
             * layer's action's type is locomotion.XXX
             */
            if (!layer.TryGetMainTargetEntityComponent(out NewtonComponent newtonComponent))
                return false;

            if (!(layer.action is TimeAction ta))
                return false;

            // Copies the stored curves back onto the action before the restored keys are read into
            // undoValues; no new locks are made, as they would overwrite the restored keys.
            newtonComponent.CopyFootLocksCurves(ta, true, false, storageCurves[0], storageCurves[1]);

            undoValues = CreateBundledCommandsForFootCurves(newtonComponent, ta, false).ToArray();
            return true;
        }

        /// <summary>
        /// Unlike the revert command, this regenerates the locks from the active actor clip's body
        /// layer whatever the engine version, unless produceNewLocks is false.
        /// </summary>
        List<object> CreateBundledCommandsForFootCurves(NewtonComponent newtonComponent, TimeAction timeAction, bool produceNewLocks = true)
        {
            // The return value is not checked; clip is used even if the lookup fails.
            newtonComponent.TryGetActiveActorClip(out IActorClip clip);

            if (produceNewLocks)
                Entities.Components.Locomotion.LocomotionLocks.ProduceNewFootLocksForSmartsuit(clip.GetBodyLayer(), false);

            AnimatablePath[] footlockPaths = new AnimatablePath[2];
            footlockPaths[0] = newtonComponent.animatableComponent.GetPathForPropertyInComponent(newtonComponent.footGaitAnalyzerComponent.LeftFootAnalyzer, nameof(newtonComponent.footGaitAnalyzerComponent.LeftFootAnalyzer.isLocked));
            footlockPaths[1] = newtonComponent.animatableComponent.GetPathForPropertyInComponent(newtonComponent.footGaitAnalyzerComponent.RightFootAnalyzer, nameof(newtonComponent.footGaitAnalyzerComponent.RightFootAnalyzer.isLocked));

            List<object> commands = new List<object>();

            FloatCurve curveL = CopyCurveToCommand(commands, timeAction, footlockPaths[0].ToString());
            FloatCurve curveR = CopyCurveToCommand(commands, timeAction, footlockPaths[1].ToString());

            // Raised only after both curves are in the list, so every recorded value is already
            // final.
            curveL.RaiseChangeRequested(TimeLong.zero);
            curveR.RaiseChangeRequested(TimeLong.zero);

            return commands;
        }

        FloatCurve CopyCurveToCommand(List<object> bundledCommands, TimeAction timeAction, string curvePath)
        {
            // The result must be a FloatCurve; the key copy below reads it with no type check.
            FloatCurve fcurve = timeAction.GetFCurve("*MainTarget*", curvePath) as FloatCurve;

            bundledCommands.Add(SerializedPropertyChange.BuildPath(timeAction.TotalPath, nameof(timeAction.ClearAndAddKeys_FCURVE)));
            KeyInfo[] keyinfos = new KeyInfo[fcurve.keyCount];
            fcurve.GetKeyInfos(0, fcurve.keyCount, keyinfos);
            bundledCommands.Add(new object[] { fcurve.path, keyinfos });

            return fcurve;
        }
    }
}
