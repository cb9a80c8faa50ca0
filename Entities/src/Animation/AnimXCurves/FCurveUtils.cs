/*
 * Adds keys to animation curves, merges and resamples curves, and estimates a sampling rate from
 * key times. The four typed AddKeyEx overloads share one route: when fraction is below 1 and the
 * curve has keys, the value is first blended from the last key toward the new value. Sampled
 * curves are then written by frame index; other curves either take a plain AddKey or go through
 * ConstKeyReducer.AddKeyWithTest. The remaining helpers toggle keys in an action's curve, extend
 * flat bool runs, merge sampled curves by adding values, resample at a fixed fps, and average a
 * curve over a window.
 */
using System;
using System.Numerics;
using EntityMathematics;
using Entities.Animation;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Actions;
using Entities.Helper;
using EntityTypes;

namespace Entities.Animation.AnimXCurves {
    public static class FCurveUtils {
        /// <summary>
        /// Carries both a time and a frame index because sampled curves are written by index while
        /// unsampled curves are written by time; timeStampIndex matters only on the sampled path.
        /// </summary>
        public class AddKeyOptions {
            public AddKeyOptions(TimeLong timeStamp, int timeStampIndex, bool skipKeyReducer = false,
                double fraction = 1.0) {
                this.timeStamp = timeStamp;
                this.timeStampIndex = timeStampIndex;
                this.skipKeyReducer = skipKeyReducer;
                this.fraction = fraction;
            }

            public readonly TimeLong timeStamp;
            public readonly int timeStampIndex;
            public bool skipKeyReducer { get; set; }
            public readonly double fraction = 1;
        }

        /// <summary>
        /// With fraction 0.25, the key is placed a quarter of the way from the previous last key
        /// toward value, so the curve only partly follows the input.
        /// </summary>
        public static void AddKeyEx(this QuaternionCurve curve, Quaternion value, AddKeyOptions options) {
            var fixedValue = value;
            // An empty curve has no previous key to blend from, so the value is used as given
            // whatever the fraction.
            if (options.fraction < 1 && curve.keyCount > 0) {
                fixedValue = Quaternion.Lerp(curve.GetKeyValue(curve.keyCount - 1), value, (float)options.fraction);
            }

            // The sampled check comes first, so skipKeyReducer has no effect on sampled curves.
            if (curve.IsSampled) {
                curve.SetKeyGrow(options.timeStampIndex, options.timeStamp, fixedValue);
            } else if (options.skipKeyReducer) {
                curve.AddKey(options.timeStamp, fixedValue);
            } else {
                ConstKeyReducer.AddKeyWithTest(curve, fixedValue, options.timeStamp);
            }
        }

        public static void AddKeyEx(this MatrixCurve curve, Matrix4x4 value, AddKeyOptions options) {
            var fixedValue = value;
            if (options.fraction < 1 && curve.keyCount > 0) {
                fixedValue = Matrix4x4.Lerp(curve.GetKeyValue(curve.keyCount - 1), value, (float)options.fraction);
            }

            if (curve.IsSampled) {
                curve.SetKeyGrow(options.timeStampIndex, options.timeStamp, fixedValue);
            } else if (options.skipKeyReducer) {
                curve.AddKey(options.timeStamp, fixedValue);
            } else {
                ConstKeyReducer.AddKeyWithTest(curve, fixedValue, options.timeStamp);
            }
        }

        public static void AddKeyEx(this Vector3Curve curve, Vector3 value, AddKeyOptions options) {
            var fixedValue = value;
            if (options.fraction < 1 && curve.keyCount > 0) {
                fixedValue = Vector3.Lerp(curve.GetKeyValue(curve.keyCount - 1), value, (float)options.fraction);
            }

            if (curve.IsSampled) {
                curve.SetKeyGrow(options.timeStampIndex, options.timeStamp, fixedValue);
            } else if (options.skipKeyReducer) {
                curve.AddKey(options.timeStamp, fixedValue);
            } else {
                ConstKeyReducer.AddKeyWithTest(curve, fixedValue, options.timeStamp);
            }
        }

        /// <summary>
        /// Example: last key 2, value 10, fraction 0.25 gives Lerp(2, 10, 0.25) = 4 as the stored
        /// key.
        /// </summary>
        public static void AddKeyEx(this FloatCurve curve, float value, AddKeyOptions options) {
            var fixedValue = value;
            if (options.fraction < 1 && curve.keyCount > 0) {
                fixedValue = Mathf.Lerp(curve.GetKeyValue(curve.keyCount - 1), value, (float)options.fraction);
            }

            if (curve.IsSampled) {
                curve.SetKeyGrow(options.timeStampIndex, options.timeStamp, fixedValue);
            } else if (options.skipKeyReducer) {
                curve.AddKey(options.timeStamp, fixedValue);
            } else {
                ConstKeyReducer.AddKeyWithTest(curve, fixedValue, options.timeStamp);
            }
        }

        /// <summary>
        /// The bool becomes 1 or 0 and then passes through the float overload, so a fraction below
        /// 1 can store a value in between, such as 0.5 when going from 0 to true with fraction 0.5.
        /// </summary>
        public static void AddKeyEx(this FloatCurve curve, bool value, AddKeyOptions options) {
            AddKeyEx(curve, value ? 1f : 0f, options);
        }

        /// <summary>
        /// Toggles a key at currentTime in the float curve stored in the action under reference and
        /// target. If that curve is missing, a default float curve is created and registered before
        /// use. A key at exactly that time with the same value is removed; one with a different
        /// value is overwritten. With no key at that time, a new key is added.
        /// </summary>
        public static void AddNewEditOrRemoveExistingKey(string target, string reference, TimeAction action,
            float value, TimeLong currentTime) {
            if (!action.TryGetFCurve(reference, target, out var curve)) {
                curve = FCurveFactory.CreateDefaultCurveForType(typeof(float), CurveKeyType.SMALL, 0,
                    TimeLong.zero,
                    100, false, 1);
                action.AddFCurve(reference, target, curve);
            }

            // The nearest index may belong to a different time, so the exact time comparison below
            // decides whether an existing key is edited or a new one is added; a negative index
            // skips straight to adding.
            var keyIndex = curve.GetNearestIndex(currentTime);
            if (keyIndex >= 0 && curve.GetKeyTime(keyIndex) == currentTime) {
                // Exact float equality: a value that differs only by rounding overwrites the key
                // instead of removing it.
                if ((float)curve.GetKeyValue(keyIndex) == value) {
                    curve.RemoveKeyAt(keyIndex);
                } else {
                    curve.SetKeyValue(keyIndex, value);
                }
            } else {
                curve.AddKey(currentTime, value);
            }

            // Runs on every path, because adding, removing and retiming keys can all change the
            // action's time range.
            action.fCurves.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// When the last two keys of an unsampled curve already hold value, the last key's time is
        /// moved instead of adding a third equal key. Example: keys (0, true) and (1, true) plus a
        /// call with time 2 and true leave two keys, (0, true) and (2, true).
        /// </summary>
        public static void AddBoolCurveKey(FloatCurve footCurve, TimeLong time, bool value, bool useConstKeyReducer = true) {
            var addKey = true;
            if (useConstKeyReducer &&
                footCurve.keyCount > 1 &&
                !footCurve.IsSampled &&
                footCurve.GetKeyBoolValue(footCurve.keyCount - 1) == value &&
                footCurve.GetKeyBoolValue(footCurve.keyCount - 2) == value) {
                footCurve.SetKeyTime(footCurve.keyCount - 1, time);
                addKey = false;
            }

            if (addKey) {
                // A lone key at the same time is overwritten so the curve does not get two keys at
                // one time.
                if (footCurve.keyCount == 1 && footCurve.GetKeyTime(0) == time) {
                    footCurve.SetKeyValue(0, value ? 1f : 0f);
                } else {
                    footCurve.AddKey(time, value ? 1f : 0f);
                }
            }
        }

        /// <summary>
        /// The reducer is used only when requested and the curve is unsampled; sampled curves
        /// always take a plain AddKey here.
        /// </summary>
        public static void AddLinearFloatCurveKey(FloatCurve curve, TimeLong time, float value,
            bool useConstKeyReducer = false) {
            if (!useConstKeyReducer || curve.IsSampled) {
                curve.AddKey(time, value);
            } else {
                ConstKeyReducer.AddKeyWithTest(curve, value, time);
            }
        }

        /// <summary>
        /// The int is stored as a float key; the routing matches the float variant.
        /// </summary>
        public static void AddLinearIntCurveKey(FloatCurve curve, TimeLong time, int value,
            bool useConstKeyReducer = false) {
            if (!useConstKeyReducer || curve.IsSampled) {
                curve.AddKey(time, (float)value);
            } else {
                ConstKeyReducer.AddKeyWithTest(curve, (float)value, time);
            }
        }

        public static void AddLinearVector3CurveKey(Vector3Curve curve, TimeLong time, Vector3 value,
            bool useConstKeyReducer = false) {
            if (!useConstKeyReducer || curve.IsSampled) {
                curve.AddKey(time, value);
            } else {
                ConstKeyReducer.AddKeyWithTest(curve, value, time);
            }
        }

        public static void AddLinearQuaternionCurveKey(QuaternionCurve curve, TimeLong time, Quaternion value,
            bool useConstKeyReducer = false) {
            if (!useConstKeyReducer || curve.IsSampled) {
                curve.AddKey(time, value);
            } else {
                ConstKeyReducer.AddKeyWithTest(curve, value, time);
            }
        }

        /// <summary>
        /// Returns keys per unit of input time, or 0 when fewer than two times are given. It counts
        /// keys since the last window start, and each time the gap reaches minFeather it takes
        /// count divided by gap as a candidate and keeps the largest. Example: 0, 0.5, 1, 1.5, 2
        /// gives minFeather 1; the windows 0 to 1 and 1 to 2 each count 2 keys over a gap of 1, so
        /// the result is 2. If no gap ever reaches minFeather, the result stays 0.
        /// </summary>
        public static double CalculateSamplingRate(ReadOnlySpan<double> keyTimes) {
            if (keyTimes.Length < 2) {
                return 0.0;
            }

            var samplingRate = 0.0;

            var smapledKeyCount = 1;
            var lastKey = keyTimes[0];
            // The window is one time unit, shortened to the last key time when the whole range
            // ends before 1.
            var minFeather = Math.Min(1.0, keyTimes[keyTimes.Length - 1]);
            for (var i = 1; i < keyTimes.Length; i++) {
                var key = keyTimes[i];
                var feather = key - lastKey;
                if (feather >= minFeather && smapledKeyCount > 0) {
                    var samplingRateCandidate = smapledKeyCount / feather;
                    samplingRate = samplingRate <= 0 ? samplingRateCandidate : Math.Max(samplingRate, samplingRateCandidate);
                    lastKey = key;
                    smapledKeyCount = 0;
                }

                smapledKeyCount++;
            }

            return samplingRate;
        }

        /// <summary>
        /// Same-length sampled curves are summed index by index on a copy of a. Otherwise the
        /// sampled curve becomes the base, and the other curve is evaluated at each of its key
        /// times. If neither curve is sampled, a itself is returned unchanged, not a copy, and b is
        /// ignored.
        /// </summary>
        public static FloatCurve MergeCurves(FloatCurve a, FloatCurve b) {
            if (a.IsSampled && b.IsSampled && b.keyCount == a.keyCount) {
                var result = a.Copy() as FloatCurve;
                for (var i = 0; i < a.keyCount; i++) {
                    result!.SetKeyValue(i, a.GetKeyValue(i) + b.GetKeyValue(i));
                }

                return result!;
            }

            // The swap lets the sampled curve's key times and count define the result whichever
            // argument it was passed as.
            if (!a.IsSampled && b.IsSampled) {
                var tmpCurve = b;
                b = a;
                a = tmpCurve;
            }

            if (a.IsSampled) {
                var result = a.Copy() as FloatCurve;
                for (var i = 0; i < a.keyCount; i++) {
                    var time = a.GetKeyTime(i);
                    result!.SetKeyValue(i, a.GetKeyValue(i) + b.Evaluate(time));
                }

                return result!;
            }

            return a;
        }

        /// <summary>
        /// Dispatches on runtime type; any other curve type is returned as a plain copy at its own
        /// keys, not resampled.
        /// </summary>
        public static IAnimationCurve ResampleCurve(IAnimationCurve a, int fps = 10) {
            switch (a) {
                case FloatCurve srcFloatCurve:
                    return ResampleCurve(srcFloatCurve, fps);
                case QuaternionCurve srcQuaternionCurve:
                    return ResampleCurve(srcQuaternionCurve, fps);
                case Vector3Curve srcVector3Curve:
                    return ResampleCurve(srcVector3Curve, fps);
                default:
                    return a.Copy();
            }
        }

        /// <summary>
        /// Unless totalFrames is given, the frame count is ceil(duration in seconds × fps).
        /// Example: 1.05 s at 10 fps gives 11 frames at 0, 0.1, …, 1.0, while exactly 1 s gives 10
        /// frames at 0 to 0.9, so endTime itself is not sampled in that case.
        /// </summary>
        public static FloatCurve ResampleCurve(this FloatCurve a, int fps = 10, int? totalFrames = null) {
            var startTime = a.startTime;
            var endTime = a.endTime;

            var sampling = TimeLong.Seconds(1f / fps);
            var totalTime = endTime - startTime;
            var totalSampledFrames = totalFrames ?? Mathf.CeilToInt(totalTime.GetSeconds() * fps);
            var resampledCurve = new FloatCurve(totalSampledFrames, CurveKeyType.SAMPLED, startTime, fps, true, 1);
            // All key writes sit between BeginChanges and EndChanges; keep any added writes inside
            // that pair.
            resampledCurve.BeginChanges();

            for (var i = 0; i < totalSampledFrames; i++) {
                // Each time is computed from startTime plus i steps rather than by adding a step
                // each time.
                var time = startTime + sampling * i;
                resampledCurve.SetKeyGrow(i, time, a.Evaluate(time));
            }

            resampledCurve.EndChanges();
            return resampledCurve;
        }

        /// <summary>
        /// Each axis is resampled on its own. Without totalFrames, each axis takes its frame count
        /// from its own start and end times. The result is sized from the x axis, and each axis
        /// curve is then copied in.
        /// </summary>
        public static Vector3Curve ResampleCurve(this Vector3Curve a, int fps = 10, int? totalFrames = null) {
            var curvex = ResampleCurve(a.x, fps, totalFrames);
            var curvey = ResampleCurve(a.y, fps, totalFrames);
            var curvez = ResampleCurve(a.z, fps, totalFrames);
            var resampledCurve = new Vector3Curve(curvex.keyCount, CurveKeyType.SAMPLED, false, 1);
            resampledCurve.x.CopyFrom(curvex);
            resampledCurve.y.CopyFrom(curvey);
            resampledCurve.z.CopyFrom(curvez);
            return resampledCurve;
        }

        /// <summary>
        /// Matches the float resampler, but evaluates the quaternion curve at each frame time.
        /// </summary>
        public static QuaternionCurve ResampleCurve(this QuaternionCurve a, int fps = 10, int? totalFrames = null) {
            var startTime = a.startTime;
            var endTime = a.endTime;

            var sampling = TimeLong.Seconds(1f / fps);
            var totalTime = endTime - startTime;
            var totalSampledFrames = totalFrames ?? Mathf.CeilToInt(totalTime.GetSeconds() * fps);
            var resampledCurve = new QuaternionCurve(totalSampledFrames, CurveKeyType.SAMPLED, startTime, fps, true, 1);
            resampledCurve.BeginChanges();

            for (var i = 0; i < totalSampledFrames; i++) {
                var time = startTime + sampling * i;
                resampledCurve.SetKeyGrow(i, time, a.Evaluate(time));
            }

            resampledCurve.EndChanges();
            return resampledCurve;
        }

        /// <summary>
        /// Without blend, values are added; with blend, each key moves from a toward b by blend's
        /// value at that key time, so 0 keeps a and 1 takes b. Unlike the float merge, the curves
        /// are never swapped, so an unsampled a is returned itself even when b is sampled.
        /// </summary>
        public static Vector3Curve MergeCurves(Vector3Curve a, Vector3Curve b, FloatCurve blend = null) {
            // b may have more keys than a; only its first a.keyCount keys are used, matched by
            // index, not by time.
            if (a.IsSampled && b.IsSampled && b.keyCount >= a.keyCount) {
                var result = a.Copy() as Vector3Curve;
                if (blend == null) {
                    for (var i = 0; i < a.keyCount; i++) {
                        result!.SetKeyValue(i, a.GetKeyValue(i) + b.GetKeyValue(i));
                    }
                } else {
                    for (var i = 0; i < a.keyCount; i++) {
                        var time = a.GetKeyTime(i);
                        result!.SetKeyValue(i, Vector3.Lerp(a.GetKeyValue(i), b.GetKeyValue(i), blend.Evaluate(time)));
                    }
                }

                return result!;
            }

            // Reached when b is unsampled or has fewer keys than a; b is then evaluated at a's key
            // times.
            if (a.IsSampled) {
                var result = a.Copy() as Vector3Curve;
                for (var i = 0; i < a.keyCount; i++) {
                    var time = a.GetKeyTime(i);
                    if (blend == null) {
                        result!.SetKeyValue(i, a.GetKeyValue(i) + b.Evaluate(time));
                    } else {
                        result!.SetKeyValue(i, Vector3.Lerp(a.GetKeyValue(i), b.Evaluate(time), blend.Evaluate(time)));
                    }
                }

                return result!;
            }

            return a;
        }

        /// <summary>
        /// Returns the plain average of samples evaluations spread over time ± feather. With
        /// feather 1 s and 8 samples, the offsets from time are 0.75, 0.5, 0.25, 0, −0.25, −0.5,
        /// −0.75 and −1 s, so time − feather is included but time + feather is not. With samples 0
        /// the loop is skipped and 0/0 yields NaN.
        /// </summary>
        public static float SuperEvaluate(this FloatCurve curve, TimeLong time, TimeLong feather, int samples = 8) {
            var startTime = time - feather;
            var endTime = time + feather;
            var sum = 0f;
            for (var i = 0; i < samples; i++) {
                var weight = 1f / samples * (i + 1);
                var weightRemain = 1 - weight;
                var t = (startTime * (double)weight) + (endTime * (double)weightRemain);
                sum += curve.Evaluate(t);
            }

            return sum / samples;
        }

    }
}
