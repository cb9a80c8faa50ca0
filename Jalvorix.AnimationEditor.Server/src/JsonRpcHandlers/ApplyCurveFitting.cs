/*
 * Fits a new set of keys to one float channel of the active clip's curve and puts the fitted curve
 * in place of the original. The handler checks its parameters and finds the curve through the
 * ClipIndexer, then runs the fitter on a clone so a failed fit leaves the clip untouched. On
 * success it rescales each key's tangents, writes the clone into its parent curve or action, and
 * re-indexes the keys. It returns the evaluated curve together with the key list for the client. A
 * failed fit returns the same two pieces built from the unchanged original.
 */
using System;
using Jalvorix.AnimationEditor.Server.Extensions;
using AnimX = Jalvorix.MotionEngine.AnimX;
using CurveFitter = Jalvorix.MotionEngine.CurveFitter;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

/// <summary>
/// Stateless handler; every piece of state it reads or changes arrives through the arguments.
/// </summary>
public static class ApplyCurveFitting
{
    /// <summary>
    /// Requires a prior SetActiveClip so that activeClip is non-null; every validation failure
    /// throws before anything is modified.
    /// </summary>
    public static dto.ApplyFittingResultDto Handle(
        ClipIndexer? activeClip,
        Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TargetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Node);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Property);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Channel);
        // Zero or negative FPS is rejected because it is passed on to every curve evaluation
        // below.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(parameters.FPS, 0);

        if (activeClip is null)
            throw new InvalidOperationException("No active clip is set. Make sure to call SetActiveClip before trying to make any query.");

        // The five strings form a path such as Layer/TargetId/Node/Property/Channel; a missing
        // curve or a null result both raise the same error.
        if (!activeClip.TryGetCurve(
            parameters.Layer!,
            parameters.TargetId!,
            parameters.Node!,
            parameters.Property!,
            parameters.Channel!, out var animCurve)
        || animCurve is null)
            throw new ArgumentException($"Cannot find curve for index '{parameters.Layer}/{parameters.TargetId}/{parameters.Node}/{parameters.Property}/{parameters.Channel}' in {activeClip.ClipId}");

        var originalCurve = (MotionEngine.SimpleAnimXCurves.SimpleFloatCurve)animCurve.IndexedCurve;

        // The fitter runs on a clone so that the original stays intact if fitting fails, and so
        // that it can still be un-indexed afterwards.
        var duplicatedCurve = (MotionEngine.SimpleAnimXCurves.SimpleFloatCurve)originalCurve.Clone();

        // CurveFittingMaxError bounds how far the fitted curve may drift from the source; the
        // default is 0.01.
        if (!CurveFitter.SimpleCurveFit.TryFitFloatCurve(
            duplicatedCurve,
            parameters.CurveFittingMaxError))
        {
            // On failure the clip is left unchanged; both the evaluation and the key list come
            // from the original curve.
            return new dto.ApplyFittingResultDto(
                dto.EvaluatedCurveDto.BuildFrom(originalCurve, parameters.FPS),
                new dto.AnimationCurveDto(){ Keys = activeClip.GenerateCurveDto((MotionEngine.SimpleAnimXCurves.SimpleFloatCurve)animCurve.IndexedCurve) }
            );
        }

        // Both tangents are scaled by this factor; in-tangents use its negative.
        const float tangentScale = 3f;

        for (var i = 0; i < duplicatedCurve.KeyCount; i++)
        {
            // Each tangent's X and Y have the key's own time in seconds and its value subtracted,
            // which turns them into offsets from the key, and the result is then scaled.
            duplicatedCurve.GetKeyTangentsAt(i, out var inTangent, out var outTangent);

            float currentInSeconds, currentValue;
            currentInSeconds = duplicatedCurve.GetKeyTimeAt(i).GetSeconds<float>();
            currentValue = duplicatedCurve.GetKeyValueAt(i);

            // The first key keeps its in-tangent as it is and the last key keeps its out-tangent.
            // A single-key curve only goes through this branch, so its in-tangent stays unchanged.
            if (i == 0)
            {
                // Example: a key at 1.0 s with value 2.0 and an out-tangent of (1.2, 2.5) gives
                // (0.6, 1.5).
                duplicatedCurve.SetKeyTangentsAt(
                    i,
                    inTangent,
                    new AnimX.Tangent
                    (
                        (outTangent.X - currentInSeconds) * tangentScale,
                        (outTangent.Y - currentValue) * tangentScale
                    )
                    { Type = AnimX.TangentType.Auto }
                );
            }
            else if (i == duplicatedCurve.KeyCount - 1)
            {
                // Example: a key at 1.0 s with value 2.0 and an in-tangent of (0.9, 1.8) gives
                // (-0.1·-3, -0.2·-3) = (0.3, 0.6).
                duplicatedCurve.SetKeyTangentsAt(
                    i,
                    new AnimX.Tangent
                    (
                        (inTangent.X - currentInSeconds) * -tangentScale,
                        (inTangent.Y - currentValue) * -tangentScale
                    )
                    { Type = AnimX.TangentType.Auto },
                    outTangent
                );
            }
            else
            {
                duplicatedCurve.SetKeyTangentsAt(
                    i,
                    new AnimX.Tangent
                        (
                            (inTangent.X - currentInSeconds) * -tangentScale,
                            (inTangent.Y - currentValue) * -tangentScale
                        )
                        { Type = AnimX.TangentType.Auto },
                    new AnimX.Tangent
                        (
                            (outTangent.X - currentInSeconds) * tangentScale,
                            (outTangent.Y - currentValue) * tangentScale
                        )
                        { Type = AnimX.TangentType.Auto }
                );
            }
        }

        // A curve with a parent is swapped in through Replace; otherwise the clone is written
        // straight into the action's curve collection under the indexed key and path.
        if (animCurve.IndexedParentCurve is not null)
        {
            animCurve.Replace(
                duplicatedCurve
            );
        }
        else
        {
            animCurve.Parent.Action.CurveCollection[animCurve.IndexedKey]
                .Curves[animCurve.IndexedPath] = duplicatedCurve;
        }

        // The steps run in this order: point the index at the clone, drop the key indices that
        // belong to the original, then index the clone's keys.
        animCurve.IndexedCurve = duplicatedCurve;
        activeClip.RemoveCurveKeyIndicesFor(originalCurve);
        activeClip.IndexKeys(duplicatedCurve);

        dto.EvaluatedCurveDto response;
        // This is an ordinal, case-sensitive match, so only "rotation" exactly takes the
        // quaternion path; that path evaluates the parent Vector3 curve.
        if (parameters.Property!.Equals("rotation"))
        {
            response = dto.EvaluatedCurveDto.BuildQuaternionFrom(
                (MotionEngine.SimpleAnimXCurves.SimpleVector3Curve)animCurve.IndexedParentCurve!,
                parameters.FPS
            );
        }
        else
        {
            response = dto.EvaluatedCurveDto.BuildFrom(
                animCurve.IndexedParentCurve!,
                parameters.FPS
            );
        }

        return new dto.ApplyFittingResultDto(
            response,
            new dto.AnimationCurveDto(){ Keys = activeClip.GenerateCurveDto((MotionEngine.SimpleAnimXCurves.SimpleFloatCurve)animCurve.IndexedCurve) }
        );
    }

    

    /// <summary>
    /// Request payload. The five string fields are required, and FPS must be greater than zero.
    /// </summary>
    public class Parameters
    {
        public string? Layer { set; get; }
        public string? TargetId { set; get; }
        public string? Node { set; get; }
        public string? Property { set; get; }
        public string? Channel { set; get; }
        public float FPS { set; get; }

        /// <summary>
        /// Maximum error allowed when fitting keys to the animation curve.
        /// </summary>
        public float CurveFittingMaxError { get; set; } = 0.01f;

        /// <summary>
        /// Uses 30 FPS and leaves CurveFittingMaxError at its default.
        /// </summary>
        public static Parameters BuildFrom(string layer, string targetId, string node, string property, string channel) => new()
        {
            Layer = layer,
            TargetId = targetId,
            Node = node,
            Property = property,
            Channel = channel,
            FPS = 30f,
        };
    }
}
