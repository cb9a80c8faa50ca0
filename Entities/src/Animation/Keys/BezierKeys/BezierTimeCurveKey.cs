/*
 * A time key that carries Bezier in and out weights and tangents alongside its time and value. The
 * four handles have private setters, so after construction they change only through the Set
 * methods. Each Set method assigns first and then raises onKeyChange, so listeners read the new
 * handle.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.BezierKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    public abstract class BezierTimeCurveKey<ValueType> : TimeKeys.TypedTimeCurveKey<ValueType>
    {
        [Key("inWeight")] public ValueType inWeight { get; private set; }
        [Key("inTangent")] public ValueType inTangent { get; private set; }
        [Key("outWeight")] public ValueType outWeight { get; private set; }
        [Key("outTangent")] public ValueType outTangent { get; private set; }

        /// <summary>
        /// Construction stores all four handles without raising onKeyChange; the base constructor
        /// sets the time and the value.
        /// </summary>
        public BezierTimeCurveKey(Time time, ValueType value,
                                  ValueType inWeight, ValueType inTangent,
                                  ValueType outWeight, ValueType outTangent) : base(time, value)
        {
            this.inWeight = inWeight;
            this.inTangent = inTangent;
            this.outWeight = outWeight;
            this.outTangent = outTangent;
        }

        /// <summary>
        /// No comparison is made, so setting an unchanged weight still raises onKeyChange.
        /// </summary>
        public void SetInWeight(ValueType weight)
        {
            inWeight = weight;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }

        public void SetOutWeight(ValueType weight)
        {
            outWeight = weight;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }

        public void SetInTangent(ValueType tangent)
        {
            inTangent = tangent;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }

        public void SetOutTangent(ValueType tangent)
        {
            outTangent = tangent;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }
    }
}
