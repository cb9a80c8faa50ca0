using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.TimeTransform {
    /// <summary>
    /// Union keys are written into serialized data; changing or reusing a number breaks loading
    /// existing files.
    /// </summary>
    [Union(0, typeof(SyncronizedTimeTransform))]
    [Union(1, typeof(ActionTimeTransform))]
    [Union(2, typeof(BezierCurveTimeTransform))]
    [MessagePackObject(false)]
    public abstract class BaseTimeTransform : ICloneable, ICopyable
    {
        /// <summary>
        ///   <para>Remap a layer time to an action time</para>
        /// </summary>
        /// <param name="layerTime">the layer time</param>
        /// <returns>the remapped action time</returns>
        public abstract Time RemapTimeToAction(Time layerTime);

        /// <summary>
        ///   <para>Remap an action time to a layer time</para>
        /// </summary>
        public abstract Time RemapTimeToLayer(Time actionTime);

        public abstract TimeLong RemapTimeToAction(TimeLong layerTime);

        /// <summary>
        ///   <para>Remap an action time to a layer time</para>
        /// </summary>
        public abstract TimeLong RemapTimeToLayer(TimeLong actionTime);

        /// <summary>
        /// Dispatches on the runtime type; any other ITime implementation yields null.
        /// </summary>
        public void RemapTimeToAction(ITime inTime, out ITime output) {
            switch (inTime) {
                case Time t:
                    output = RemapTimeToAction(t);
                    break;
                case TimeLong l:
                    output = RemapTimeToAction(l);
                    break;
                default:
                    output = null;
                    break;
            }
        }

        /// <summary>
        /// Same dispatch as RemapTimeToAction; unknown ITime types give null.
        /// </summary>
        public void RemapTimeToLayer(ITime inTime, out ITime output) {
            switch (inTime) {
                case Time t:
                    output = RemapTimeToLayer(t);
                    break;
                case TimeLong l:
                    output = RemapTimeToLayer(l);
                    break;
                default:
                    output = null;
                    break;
            }
        }

        public abstract void CopyFrom(ICopyable copyable);
        public abstract object Clone();
    }
}
