using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.Lacs
{
    /// <summary>
    /// Serialized as the member name rather than its number, so renaming a member breaks existing
    /// JSON.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<AnimationClipSource>))]
    public enum AnimationClipSource
    {
        // set from Augmented Recording
        Capture = 0,

        // set from Text-to-Motion pipeline
        TextToMotion = 1,

        // set when a clip is baked into curves at a fixed time step
        Bake = 2
    }

    /// <summary>
    /// Represents an animation clip as a collection of animation layers
    /// </summary>
    public class AnimationClip
    {
        public AnimationClip(string name)
        {
            this.Name = name;
            this.Layers = new();
        }

        public Guid Id { get; set; }
        /// <summary>
        /// Null means the source is unknown, which differs from Capture, the enum's zero value.
        /// </summary>
        public AnimationClipSource? ClipSource { get; set; } = null;

        public string Name { get; set; }

        /// <summary>
        /// The time range over which the animation is auditioned, if present.
        /// </summary>
        public TimeRange? PlayRange { get; set; }

        /// <summary>
        /// The duration of the animation clip.
        /// </summary>
        public TimeStruct Duration
        {
            get
            {
                // Starts at the extremes so the first non-empty curve sets both bounds.
                TimeStruct minTime = TimeStruct.MaxValue;
                TimeStruct maxTime = TimeStruct.MinValue;
                bool foundAnyCurve = false;

                foreach (var layer in Layers)
                {
                    // Layers without an action or curve map are skipped rather than treated as
                    // errors.
                    if (layer.Action == null || layer.Action.CurveCollection == null)
                        continue;

                    foreach (CurveCollection col in layer.Action.CurveCollection.Values)
                    {
                        if (col.Curves == null)
                            continue;

                        foreach (CurveAbstraction.ICurve curve in col.Curves.Values)
                        {
                            // Empty curves have no start or end, so they must not move the bounds.
                            if (curve.IsEmpty)
                            {
                                continue;
                            }

                            foundAnyCurve = true;

                            var start = curve.GetStartTime();
                            var end = curve.GetEndTime();

                            if (start < minTime)
                                minTime = start;
                            if (end > maxTime)
                                maxTime = end;
                        }
                    }
                }

                // if we never found a curve, return zero
                if (!foundAnyCurve)
                {
                    // With no curves, or only empty ones, the bounds are still at the extremes,
                    // and subtracting them would give a meaningless value.
                    return TimeStruct.Zero;
                }

                // if we found at least one, return max - min
                return maxTime - minTime;
            }
        }

        /// <summary>
        /// Gives the earliest time found in any of the animation layer curves
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public bool TryGetLayerMinimumTime(out TimeStruct time)
        {
            // The out value is zero whenever the method returns false.
            time = TimeStruct.Zero;
            TimeStruct minTime = TimeStruct.MaxValue;
            bool foundAnyCurve = false;

            // Calculate start time as the earliest time found in any of the animation layer curves
            for (var i = 0; i < Layers.Count; i++)
            {
                var layer = Layers[i];
                AnimationAction action = layer.Action;

                if (action == null || action.CurveCollection == null)
                    continue;

                foreach (CurveCollection col in action.CurveCollection.Values)
                {
                    if (col.Curves == null)
                        continue;

                    foreach (CurveAbstraction.ICurve curve in col.Curves.Values)
                    {
                        if (curve.IsEmpty)
                        {
                            continue;
                        }
                        foundAnyCurve = true;

                        var start = curve.GetStartTime();
                        if (start < minTime)
                            minTime = start;
                    }
                }
            }
            if (foundAnyCurve)
            {
                time = minTime;
            }

            // Disabled layers are still counted here, since Enabled is not checked.
            return foundAnyCurve;
        }

        public List<AnimationLayer> Layers { get; init; }
    }
}
