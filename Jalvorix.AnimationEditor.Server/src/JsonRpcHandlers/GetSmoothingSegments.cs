/*
 * Lists the smoothing segments stored on the active clip. It finds the first layer whose name
 * starts with "*Smoothing*" and decodes each of that layer's tags with
 * SetSmoothingSegment.GetButterWorthParameters. Each tag yields its strength, tick range, group
 * and id. With no such layer the list is empty, and with no active clip the call throws.
 */
using System;
using System.Collections.Generic;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class GetSmoothingSegments
{
    public class SmoothingSegment
    {
        /// <summary>
        /// Exactly two entries when filled: start ticks, then end ticks.
        /// </summary>
        public long[] RangeTicks { get; set; } = Array.Empty<long>();
        public string SmoothingId { get; init; }
        public float Strength { get; set; }
        public string SmoothingGroup { get; set; }
    }

    public static List<SmoothingSegment> Handle(ClipIndexer activeClip)
    {
        if (activeClip is null)
            throw new InvalidOperationException(
                "No active clip is set. Make sure to call SetActiveClip before trying to make any query.");

        var result = new List<SmoothingSegment>();
        foreach (var layer in activeClip.Clip.Layers)
        {
            if (!layer.Name.StartsWith("*Smoothing*")) continue;

            // One SmoothingSegment per tag, in the layer's tag order.
            foreach (var smootherTag in layer.Tags)
            {
                var bwParams = SetSmoothingSegment.GetButterWorthParameters(smootherTag);
                var strength = bwParams.strength;
                var range = bwParams.range;
                var group = bwParams.smoothingGroup;
                var smoothingId = bwParams.smoothingId;

                result.Add(new SmoothingSegment
                {
                    Strength = strength,
                    RangeTicks = new[]
                    {
                        range.Start.Ticks,
                        range.End.Ticks,
                    },
                    SmoothingGroup = group,
                    SmoothingId = smoothingId,
                });
            }

            // Only the first matching layer is read; tags on any later layer with the same prefix
            // are not reported.
            break; // there can only be 1 Smoothing Layer, so we assume we can stop the loop
        }

        return result;
    }
}
