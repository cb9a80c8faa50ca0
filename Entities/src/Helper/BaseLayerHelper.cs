/*
 * Extension queries on a BaseLayer that look up constraints on its action by type. They classify
 * the layer as a body layer, detect locomotion support or activity, and fetch the left and right
 * foot curves. Each lookup takes only the first constraint of the requested type, so other
 * instances of that type are never considered.
 */
using EntityTypes.Animation;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Animation;

namespace Entities.Helper
{
    public static class BaseLayerHelper
    {
        /// <summary>
        /// Checks if the BaseLayer's action is referencing body data.
        /// </summary>
        /// <param name="layer"></param>
        /// <returns></returns>
        public static bool IsBodyLayer(this BaseLayer layer) => layer.action.GetFirstConstraintByType(typeof(SmartsuitProConstraint)) is SmartsuitProConstraint;

        /// <summary>
        /// Checks if the BaseLayer's action is implementing a Locomotion constraint.
        /// </summary>
        /// <param name="layer"></param>
        /// <returns></returns>
        public static bool IsLocomotionAvailable(this BaseLayer layer) =>
            IsLocomotionConstraintAvailable(layer, out _) ||
               IsLocomotionLegacyConstraintAvailable(layer, out _) ||
               IsFootKinematicConstraintAvailable(layer, out _);

        /// <summary>
        /// Hands back the first legacy locomotion constraint through out, or null with false when
        /// the action has none; the two siblings below follow the same pattern.
        /// </summary>
        public static bool IsLocomotionLegacyConstraintAvailable(this BaseLayer layer, out LocomotionLegacyConstraint locomotionLegacyConstraint)
        {
            locomotionLegacyConstraint = layer.action.GetFirstConstraintByType<LocomotionLegacyConstraint>();
            return locomotionLegacyConstraint != null;
        }

        public static bool IsFootKinematicConstraintAvailable(this BaseLayer layer, out FootKinematicConstraint footKinematicConstraint)
        {
            footKinematicConstraint = layer.action.GetFirstConstraintByType<FootKinematicConstraint>();
            return footKinematicConstraint != null;
        }

        public static bool IsLocomotionConstraintAvailable(this BaseLayer layer, out LocomotionConstraint locomotionConstraint)
        {
            locomotionConstraint = layer.action.GetFirstConstraintByType<LocomotionConstraint>();
            return locomotionConstraint != null;
        }

        /// <summary>
        /// False both when no constraint of type T exists and when the first one found is inactive.
        /// </summary>
        public static bool IsConstraintActive<T>(this BaseLayer layer)
                where T : BaseConstraint => layer.action.GetFirstConstraintByType<T>()?.isConstraintActive == true;

        /// <summary>
        /// Checks legacy, then standard locomotion, then foot kinematic, and the first type present
        /// decides: an inactive legacy constraint returns false even when a later type is active.
        /// </summary>
        public static bool IsLocomotionActive(this BaseLayer layer)
        {
            LocomotionLegacyConstraint locomotionLegacyConstraint = layer.action.GetFirstConstraintByType(typeof(LocomotionLegacyConstraint)) as LocomotionLegacyConstraint;
            if (locomotionLegacyConstraint != null)
                return locomotionLegacyConstraint.isConstraintActive;

            LocomotionConstraint locomotionConstraint = layer.action.GetFirstConstraintByType(typeof(LocomotionConstraint)) as LocomotionConstraint;
            if (locomotionConstraint != null)
                return locomotionConstraint?.isConstraintActive == true;

            FootKinematicConstraint footKinematicConstraint = layer.action.GetFirstConstraintByType(typeof(FootKinematicConstraint)) as FootKinematicConstraint;
            if (footKinematicConstraint != null)
                return footKinematicConstraint?.isConstraintActive == true;

            return false;
        }

        /// <summary>
        /// Looks up shortcuts labelled exactly "Left Foot" and "Right Foot", and a missing shortcut
        /// leaves its curve null. TryGetFCurve is called on the cast result, so the action is
        /// expected to be a TimeAction whenever either shortcut exists.
        /// </summary>
        public static void GenerateLocomotionCurves(this BaseLayer layer, out IAnimationCurve leftFootCurve, out IAnimationCurve rightFootCurve)
        {
            TimeAction curveAction = layer.action as TimeAction;

            leftFootCurve = null;
            rightFootCurve = null;
            var leftFootShortcut = layer.curveShortcuts.Find(x => x.Label == "Left Foot");
            if (leftFootShortcut != null)
                curveAction.TryGetFCurve(leftFootShortcut.AnimatableKey, leftFootShortcut.CurvePath, out leftFootCurve);

            var rightFootShortcut = layer.curveShortcuts.Find(x => x.Label == "Right Foot");
            if (rightFootShortcut != null)
                curveAction.TryGetFCurve(rightFootShortcut.AnimatableKey, rightFootShortcut.CurvePath, out rightFootCurve);
        }
    }
}
