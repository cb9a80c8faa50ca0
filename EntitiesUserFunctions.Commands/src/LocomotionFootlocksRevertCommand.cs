/*
 * Writes new foot-lock curves onto a layer's time action as one undoable step, and records the
 * result as serialized key lists. Do first saves the action's two foot-lock curves into
 * storageCurves. It then runs the foot-lock copy with both flags set and reads the left and right
 * isLocked curves into doValues. Redo repeats every step but the save. Undo writes the saved
 * curves back and reads them into undoValues. storageCurves is the only state carried between
 * calls, so Undo restores the saved keys only after a Do has run.
 */
using System;
using System.Collections.Generic;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Connection;
using Entities.Helper;
using EntityTypes;

namespace EntitiesUserFunctions.Commands
{
    /// <summary>
    /// This command's only purpose is to replace up to 4 commands that would be required for reverting locomotion footlocks.
    /// The bundled command calls all of them as one.
    /// </summary>
    public class LocomotionFootlocksRevertCommand : ICommand
    {
        readonly BaseLayer layer;

        /// <summary>
        /// Both paths hold the same fixed prefix; the actual targets travel inside doValues and
        /// undoValues as alternating method-path and argument entries.
        /// </summary>
        public string doPath { get; private set; }
        public string undoPath { get; private set; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        /// <summary>
        /// Two curves that start with no keys; Do fills them and Undo copies them back, so they
        /// must outlive the command's Do for Undo to work.
        /// </summary>
        FloatCurve[] storageCurves = new FloatCurve[2];

        public LocomotionFootlocksRevertCommand(BaseLayer layer)
        {
            this.layer = layer ?? throw new ArgumentNullException(nameof(layer));

            storageCurves[0] = new FloatCurve(numberOfKeys: 0, keyType: CurveKeyType.SMALL_BYTE, offsetStartTime: TimeLong.zero);

            storageCurves[1] = new FloatCurve(numberOfKeys: 0, keyType: CurveKeyType.SMALL_BYTE, offsetStartTime: TimeLong.zero);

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

            // Both checks come before any change, so returning false leaves the curves,
            // storageCurves and doValues as they were.
            if (!(layer.action is TimeAction ta))
                return false;

            // Save existing curves
            newtonComponent.CopyFootLocksCurves(ta, false, false, storageCurves[0], storageCurves[1]);

            // The save above has to come first, because this call changes the curves that doValues
            // is then read from.
            newtonComponent.CopyFootLocksCurves(ta, true, true, null, null);

            doValues = CreateBundledCommandsForFootCurves(newtonComponent, ta).ToArray();
            return true;
        }

        public bool Redo()
        {
            // Redo does not save again, so storageCurves keeps what the first Do stored and Undo
            // still returns to that state.
            if (!layer.TryGetMainTargetEntityComponent(out NewtonComponent newtonComponent))
                return false;

            if (!(layer.action is TimeAction ta))
                return false;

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

            // Writes the stored curves back onto the action; undoValues is then read from the
            // restored curves without making new locks, which would overwrite them.
            newtonComponent.CopyFootLocksCurves(ta, true, false, storageCurves[0], storageCurves[1]);

            // Undo always uses the V1 builder, whatever the engine version, because that builder
            // only reads the curves and produces no new locks.
            undoValues = CreateBundledCommandsForFootCurvesLocomotionEngineV1(newtonComponent, ta).ToArray();
            return true;
        }

        List<object> CreateBundledCommandsForFootCurves(NewtonComponent newtonComponent, TimeAction timeAction)
        {
            // Only an engine version of exactly 2 takes the V2 path; a version of 1, or any other
            // value, goes to V1.
            return timeAction.GetFirstConstraintByType<Entities.Animation.Constraints.LocomotionConstraint>().EngineVersion == 2 ?
                CreateBundledCommandsForFootCurvesLocomotionEngineV2(newtonComponent, timeAction) :
                CreateBundledCommandsForFootCurvesLocomotionEngineV1(newtonComponent, timeAction);
        }

        /// <summary>
        /// Looks up the animatable paths of the left and right analyzers' isLocked properties,
        /// appends each curve's keys to the list, then raises a change on both curves at time zero.
        /// </summary>
        List<object> CreateBundledCommandsForFootCurvesLocomotionEngineV1(NewtonComponent newtonComponent, TimeAction timeAction)
        {
            AnimatablePath[] footlockPaths = new AnimatablePath[2];
            footlockPaths[0] = newtonComponent.animatableComponent.GetPathForPropertyInComponent(newtonComponent.footGaitAnalyzerComponent.LeftFootAnalyzer, nameof(newtonComponent.footGaitAnalyzerComponent.LeftFootAnalyzer.isLocked));
            footlockPaths[1] = newtonComponent.animatableComponent.GetPathForPropertyInComponent(newtonComponent.footGaitAnalyzerComponent.RightFootAnalyzer, nameof(newtonComponent.footGaitAnalyzerComponent.RightFootAnalyzer.isLocked));

            List<object> commands = new List<object>();

            FloatCurve curveL = CopyCurveToCommand(commands, timeAction, footlockPaths[0].ToString());
            FloatCurve curveR = CopyCurveToCommand(commands, timeAction, footlockPaths[1].ToString());

            // The change events are raised only after both curves have been read into the list.
            curveL.RaiseChangeRequested(TimeLong.zero);
            curveR.RaiseChangeRequested(TimeLong.zero);

            return commands;
        }

        List<object> CreateBundledCommandsForFootCurvesLocomotionEngineV2(NewtonComponent newtonComponent, TimeAction timeAction)
        {
            newtonComponent.TryGetActiveActorClip(out IActorClip clip);

            // New locks are produced on the active clip's body layer before any path is read, so
            // the keys copied below already include them.
            Entities.Components.Locomotion.LocomotionLocks.ProduceNewFootLocksForSmartsuit(clip.GetBodyLayer(), false);


            AnimatablePath[] footlockPaths = new AnimatablePath[2];
            footlockPaths[0] = newtonComponent.animatableComponent.GetPathForPropertyInComponent(newtonComponent.footGaitAnalyzerComponent.LeftFootAnalyzer, nameof(newtonComponent.footGaitAnalyzerComponent.LeftFootAnalyzer.isLocked));
            footlockPaths[1] = newtonComponent.animatableComponent.GetPathForPropertyInComponent(newtonComponent.footGaitAnalyzerComponent.RightFootAnalyzer, nameof(newtonComponent.footGaitAnalyzerComponent.RightFootAnalyzer.isLocked));

            List<object> commands = new List<object>();

            FloatCurve curveL = CopyCurveToCommand(commands, timeAction, footlockPaths[0].ToString());
            FloatCurve curveR = CopyCurveToCommand(commands, timeAction, footlockPaths[1].ToString());

            curveL.RaiseChangeRequested(TimeLong.zero);
            curveR.RaiseChangeRequested(TimeLong.zero);

            return commands;
        }

        /// <summary>
        /// Appends two entries for each curve: the action's ClearAndAddKeys_FCURVE method path,
        /// then an argument array of the curve's path and all of its keys. Two calls therefore give
        /// four entries: path, [left path, keys], path, [right path, keys]. The curve is returned
        /// so the caller can raise its change.
        /// </summary>
        FloatCurve CopyCurveToCommand(List<object> bundledCommands, TimeAction timeAction, string curvePath)
        {
            FloatCurve fcurve = timeAction.GetFCurve("*MainTarget*", curvePath) as FloatCurve;

            bundledCommands.Add(SerializedPropertyChange.BuildPath(timeAction.TotalPath, nameof(timeAction.ClearAndAddKeys_FCURVE)));
            // The key array is sized to keyCount and filled from index 0, so it holds every key; a
            // curve with no keys gives an empty array.
            KeyInfo[] keyinfos = new KeyInfo[fcurve.keyCount];
            fcurve.GetKeyInfos(0, fcurve.keyCount, keyinfos);
            bundledCommands.Add(new object[] { fcurve.path, keyinfos });

            return fcurve;
        }
    }
}
