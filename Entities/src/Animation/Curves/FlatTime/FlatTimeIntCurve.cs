/*
 * Integer step curve keyed by Time. Between two keys it keeps the earlier key's integer value,
 * using FlatTimeCurve. RaiseChangeRequested passes a requested Time on to onChangeRequested
 * subscribers.
 */
using System;
using EntityTypes;
using Entities.Animation.Keys.TimeKeys;
using MessagePack;

namespace Entities.Animation.Curves.FlatTime
{
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public class FlatTimeIntCurve : FlatTimeCurve<TimeIntKey, int>
    {
        public event EventHandler<Time> onChangeRequested;

        protected override TimeIntKey CreateKey(Time time, int value)
        {
            return new TimeIntKey(time, value);
        }

        public void RaiseChangeRequested(Time newTime)
        {
            // With no subscribers attached, the request is dropped without error.
            onChangeRequested?.Invoke(this, newTime);
        }
    }
}
