/*
 * Looks up one float curve in the active clip by its layer, target, node, property and channel,
 * and returns it as an evaluated DTO sampled at a caller-given frame rate. Handle checks every key
 * part and the frame rate before it uses the clip. It throws InvalidOperationException when no
 * clip is active and ArgumentException when the key matches no curve.
 */
using Jalvorix.AnimationEditor.Server.dto;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using System;
using System.Text.Json.Nodes;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class EvaluateCurve
{
    /// <summary>
    /// Request shape. All five key parts must be non-blank and FPS must be positive, or Handle
    /// throws.
    /// </summary>
    public   class Parameters
    {
		public string Layer { get; set; }
        public string TargetId { get; set; }
        public string Node { get; set; }
        public string Property { get; set; }
        public string Channel { get; set; }
        public float FPS {  get; set; }

		/// <summary>
		/// Builds a request in one call, filling every property from the arguments in order.
		/// </summary>
		public static EvaluateCurve.Parameters BuildFrom(string layer, string targetId, string node, string property, string channel, float fps)
		{
			return new EvaluateCurve.Parameters()
			{
				Layer = layer,
				TargetId = targetId,
				Node = node,
				Property = property,
				Channel = channel,
                FPS = fps
			};
		}
	}

	public static EvaluatedCurveDto Handle(ClipIndexer? activeClip, Parameters parameters)
	{
		ArgumentNullException.ThrowIfNull(parameters, nameof(parameters));
		ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Layer, $"{nameof(parameters)}.{nameof(Parameters.Layer)}");
		ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TargetId, $"{nameof(parameters)}.{nameof(Parameters.TargetId)}");
		ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Node, $"{nameof(parameters)}.{nameof(Parameters.Node)}");
		ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Property, $"{nameof(parameters)}.{nameof(Parameters.Property)}");
		ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Channel, $"{nameof(parameters)}.{nameof(Parameters.Channel)}");
		// Rejects zero and negative rates, since the rate is passed on as the sampling rate for
		// the DTO.
		ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(parameters.FPS, 0.0f, $"{nameof(parameters)}.{nameof(Parameters.FPS)}");

		if (activeClip == null)
		{
			throw new InvalidOperationException("No active clip is set. Make sure to call SetActiveClip before trying to make any query.");
		}

		// A lookup that reports success but yields a null index is treated the same as a missing
		// curve.
		if (!activeClip.TryGetCurve(parameters.Layer, parameters.TargetId, parameters.Node, parameters.Property, parameters.Channel, out var curveIndex) || curveIndex == null)
		{
			// The message joins the key parts with slashes, e.g. 'Base/actor1/Hips/position/x',
			// and appends the clip id.
			throw new ArgumentException($"Cannot find curve for index '{parameters.Layer}/{parameters.TargetId}/{parameters.Node}/{parameters.Property}/{parameters.Channel}' in {activeClip.ClipId}");
		}

		// The indexed curve is cast to SimpleFloatCurve; a curve of any other type makes the cast
		// throw InvalidCastException.
		return EvaluatedCurveDto.BuildFrom((SimpleFloatCurve)curveIndex.IndexedCurve, parameters.FPS);
	}

}
