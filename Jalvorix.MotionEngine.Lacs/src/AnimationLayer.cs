using System;
using System.Collections.Generic;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.Lacs
{
    /// <summary>
    /// A Single Layer of an Animation Clip.
    /// </summary>
    public class AnimationLayer
    {
        public AnimationLayer(string name)
        {
            // Blank names are refused because layers are looked up by name.
            ArgumentException.ThrowIfNullOrWhiteSpace(name);

            this.Name = name;
        }
        
        /// <summary>
        /// Name of the layer, used to look up the layer at generation time.
        /// </summary>
        public string Name { get; private set; }

        public List<string> Tags { get; private set; } = new();
        
        /// <summary>
        /// The AnimationAction played by this layer. The Action is where the layer receives either curves or baked frames from.
        /// </summary>
        public AnimationAction Action { get; set; }
        
        /// <summary>
        /// The Clip this layer belongs to. The clip is where the layer gets aggregated and passed to the output.
        /// </summary>
        public AnimationClip Clip { get; set; }

        /// <summary>
        /// The BlendMethod for all tracks in this layer.
        /// </summary>
        public BlendMethod.BlendMode BlendMode { get; set; }

        /// <summary>
        /// Inclusive TimeRange for the Layer.
        /// </summary>
        public TimeRange? Range { get; set; }

        /// <summary>
        /// If true, the layer should hold the last frame of the action if the time is after the range.
        /// </summary>
        public bool HoldLastFrame { get; set; }
        
        /// <summary>
        /// If enabled this layer should be calculated and played back.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Optional layer Blend Curve. Defines the influence of the layer (0 - 1) over time.
        /// If null, the layer is considered fully influential (1) for the entire duration of the clip.
        /// </summary>
        public ICurve<float> Blend { get; set; }
        
        /// <summary>
        /// Optional time transformation. This is used to remap the time inside the action.
        /// </summary>
        public ITimeTransformer TimeTransform { get; set; }

        public void SetName(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);

            this.Name = name;
        }

        /// <summary>
        /// Clip time is shifted so that layer time 0 is Range.Start, for example clip time 12 with
        /// a range starting at 10 gives 2.
        /// </summary>
        private TimeStruct LayerTime(TimeStruct clipTime)
        {
            if (!Range.HasValue)
            {
                return clipTime;
            }

            return clipTime - Range.Value.Start;
        }
        
        /// <summary>
        /// Trivially calculates the animation blend curve value for the layer result.
        /// The curve is evaluated at the layer time, which is relative to the layer Range start if a Range is supplied.
        /// </summary>
        /// <param name="time">The time relative to the Clip playback.</param>
        /// <returns>The blend curve value at the layer time, or 1 if no blend curve is set or it is empty.</returns>
        public float GetBlendValueAtTime(TimeStruct time)
        {
            // A missing or empty blend curve means full influence.
            if (Blend == null || Blend.IsEmpty)
            {
                return 1f;
            }

            return Blend.Evaluate(LayerTime(time));
        }

        /// <summary>
        /// Calculates the Time inside the animation action, taking Layer Time Range and Time
        /// Transformation into account.
        /// </summary>
        /// <param name="clipTime">The time relative to the Clip playback.</param>
        /// <returns>Time inside the action action.</returns>
        public TimeStruct GetActionTime(TimeStruct clipTime)
        {
            // Without a transformer the action time equals the layer time.
            return TimeTransform?.TimeTransform(LayerTime(clipTime)) 
                   ?? LayerTime(clipTime);
        }

        /// <summary>
        /// Checks if LayerTime is out of this layers range, expressed by its clip time range
        /// </summary>
        /// <param name="time">Clip time of the targeted frame.</param>
        /// <returns>True if out of range, or False if within range or out of range is not set.</returns>
        public bool IsOutOfRange(TimeStruct time)
        {
            if (!Range.HasValue)
            {
                return false;
            }

            // Time before the range is always out of range, even when HoldLastFrame is set.
            if (time < Range.Value.Start)
            {
                return true;
            }

            // Holding keeps every time after the end inside the range, so the last frame keeps
            // playing.
            if (HoldLastFrame)
            {
                return false;
            }

            // The end is inclusive, so time equal to End is still in range.
            return time > Range.Value.End;
        }
    }
}
