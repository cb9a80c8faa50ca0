/*
 * Boolean step curve keyed by Time. Between two keys it keeps the earlier key's value, using the
 * interpolation in FlatTimeCurve. RaiseChangeRequested passes a requested Time on to
 * onChangeRequested subscribers.
 */
using System;
using EntityTypes;
using Entities.Animation.Keys.TimeKeys;
using MessagePack;
using Entities.Animation.Curves.LinearCurves;

namespace Entities.Animation.Curves.FlatTime
{
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public class FlatTimeBoolCurve : FlatTimeCurve<TimeBoolKey, bool>
    {
        public event EventHandler<Time> onChangeRequested;

        protected override TimeBoolKey CreateKey(Time time, bool value)
        {
            return new TimeBoolKey(time, value);
        }

        public void RaiseChangeRequested(Time newTime)
        {
            // With no subscribers the request is dropped without error.
            onChangeRequested?.Invoke(this, newTime);
        }
    }
}
