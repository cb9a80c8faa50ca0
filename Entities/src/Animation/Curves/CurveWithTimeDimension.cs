/*
 * Fixes a curve's time dimension to the generic Time parameter and routes untyped evaluation to
 * the typed TypedEvaluation.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves
{
    [MessagePackObject(false)]
    [Obsolete("Replaced by new AnimX based curves.")]
    public abstract class CurveWithTimeDimension<Time> : Curve
    {
        public override Type GetTimeType()
        {
            return typeof(Time);
        }

        /// <summary>
        /// The boxed time must hold exactly the Time type, otherwise the cast throws.
        /// </summary>
        public override object Evaluate(object time)
        {
            return TypedEvaluation((Time) time);
        }

        public abstract object TypedEvaluation(Time time);

        public abstract void MoveKey(Keys.CurveKeyWithTimeDimension<Time> key, Time newTime);
    }
}
