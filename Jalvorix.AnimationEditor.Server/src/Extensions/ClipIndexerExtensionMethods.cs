/*
 * Converts each key of one float curve into a dictionary of key DTOs. Each entry is keyed by the
 * id the clip indexer assigns to that curve/key pair, with time stored as ticks and tangents
 * stored as [X, Y] pairs.
 */
using Jalvorix.AnimationEditor.Server.dto;

namespace Jalvorix.AnimationEditor.Server.Extensions;

public static class ClipIndexerExtensionMethods
{
    public static Dictionary<string, AnimationKeyDto> GenerateCurveDto(this ClipIndexer clipIndexer, MotionEngine.SimpleAnimXCurves.SimpleFloatCurve curve)
    {
        var value = new Dictionary<string, AnimationKeyDto>();
        foreach (var key in curve.Keys)
        {
            var keyIndex = clipIndexer.GetIndexFor(curve, key);
            // Dictionary.Add throws if the indexer returns the same id twice. Left carries
            // TangentIn and Right carries TangentOut, the layout UpdateCurveKey reads back.
            value.Add(keyIndex.Id, new AnimationKeyDto(keyIndex.Id)
            {
                Value = key.Value,
                Time = key.Time.Ticks,
                Controls = new AnimationKeyControlsDto
                {
                    Left =
                    [
                        key.TangentIn.X,
                        key.TangentIn.Y
                    ],
                    Right =
                    [
                        key.TangentOut.X,
                        key.TangentOut.Y
                    ]
                }
            });
        }

        return value;
    }
}
