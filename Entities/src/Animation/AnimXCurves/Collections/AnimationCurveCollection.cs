/*
 * Holds animation curves keyed by path string, and MessagePack serializes them through the
 * abstract base type with AnimXCurveCollection as union case 0. Operations that touch the
 * dictionary mostly take curveThreadLock. Adding, copying and clearing curves mark the cached time
 * range and frame rate as stale, and the range and rate getters recompute both lazily on the next
 * read. After MessagePack fills pathedCurves, Deserialize must be called so that each curve
 * deserializes itself and curves with an assigned timestamp curve are linked to a curve whose path
 * ends in ".TimeStamp".
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace Entities.Animation.AnimXCurves.Collections
{
    /// <summary>
    /// Union key 0 is how MessagePack records the concrete type of a value declared as
    /// AnimationCurveCollection, so any further subclass needs its own union entry to round-trip.
    /// </summary>
    [MessagePackObject()]
    [Union(0, typeof(AnimXCurveCollection))]
    public abstract class AnimationCurveCollection
    {
        [IgnoreMember]
        public abstract int count { get; }

        [IgnoreMember]
        public abstract IEnumerable<string> paths { get; }

        public abstract bool DoesCurveExist(string path);

        public abstract void RemoveCurveIfExists(string path);

        public abstract IAnimationCurve GetBaseCurve(string path);

        /// <summary>
        /// When deserializing it is required to deserialize curves, to get valid data from deserialized curve call
        /// CommitValues method. This is not automatically done to avoid doing this on main thread.
        /// </summary>
        public virtual void Deserialize()
        {
        }

        public abstract void Clear();
    }

    [MessagePackObject()]
    public class AnimXCurveCollection : AnimationCurveCollection, ICurveCollectionRangeInfo
    {
        /// <summary>
        /// When creating Animation Curve always lock it on this object! This is required since some operations
        /// require collection modification and collection will be locked.
        /// </summary>
        [IgnoreMember] public readonly object curveThreadLock = new object();

        /// <summary>
        /// Used for profiling.
        /// </summary>
        [IgnoreMember] public readonly Helper.Debugging.OperationTimeTracker TimeTracker = new Helper.Debugging.OperationTimeTracker();

        /// <summary>
        /// The only serialized member, stored under the string key "curves". The internal setter
        /// lets the deserializer assign the dictionary. GetCurve, count and paths read it without
        /// taking curveThreadLock.
        /// </summary>
        [Key("curves")] internal Dictionary<string, IAnimationCurve> pathedCurves { get; set; } = new();

        /// <summary>
        /// Starts true, so the first read of range or rate computes the values instead of returning
        /// the zero range.
        /// </summary>
        [IgnoreMember] private bool curvesNeedEvaluation { get; set; } = true;

        [IgnoreMember] private Helper.TimeRangeLong curvesRawRange { get; set; } = new ();

        /// <summary>
        /// Stays invalid until some curve with at least two keys yields a positive sampling-rate
        /// estimate.
        /// </summary>
        [IgnoreMember] private EntityTypes.TimeFrameRate curvesRawRate { get; set; } = EntityTypes.TimeFrameRate.invalid;

        /// <summary>
        /// GetStartTime runs first and clears the stale flag, so the following GetEndTime call
        /// reuses the same evaluation.
        /// </summary>
        [IgnoreMember] public Helper.TimeRangeLong range => new(GetStartTime(), GetEndTime());
        [IgnoreMember] public EntityTypes.TimeFrameRate rate => GetRate();

        public void RequestTimeRangeUpdate()
        {
            curvesNeedEvaluation = true;
        }

        [IgnoreMember]
        public override int count => pathedCurves.Count;

        [IgnoreMember]
        public override IEnumerable<string> paths => pathedCurves.Keys;

        public override IAnimationCurve GetBaseCurve(string path)
        {
            // Returns null for an unknown path rather than throwing.
            return this.GetCurve(path);
        }

        public override bool DoesCurveExist(string path)
        {
            lock (curveThreadLock)
            {
                return pathedCurves.ContainsKey(path);
            }
        }

        public override void RemoveCurveIfExists(string path)
        {
            lock (curveThreadLock)
            {
                // Before the entry is dropped, every curve in the collection, including the
                // removed one, is asked to clear its references to the removed curve. An unknown
                // path skips this step, and Remove then does nothing.
                if (pathedCurves.TryGetValue(path, out var removedValue))
                {
                    foreach (var curve in pathedCurves.Values)
                    {
                        curve.ClearReferences(removedValue);
                    }
                }

                pathedCurves.Remove(path);
            }
        }

        /// <summary>
        /// Returns curve for given path.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public IAnimationCurve GetCurve(string path)
        {
            if (pathedCurves.TryGetValue(path, out var animationCurve)) return animationCurve;

            return null;
        }

        /// <summary>
        /// Adds new curve to the animation for given path. If there exists another curve with given path error will
        /// be thrown.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="curve"></param>
        /// <exception cref="Exception"></exception>
        public string AddCurve(string path, IAnimationCurve curve)
        {
            lock (curveThreadLock)
            {
                // DoesCurveExist takes the same lock again, which is allowed because C# monitor
                // locks are reentrant on the owning thread. A duplicate path throws, and the
                // dictionary is left unchanged.
                if (DoesCurveExist(path)) throw new Exception($"Curve for path '{path}' already exists");

                pathedCurves.Add(path, curve);
                // The curve stores its own path, which Deserialize and EvaluateCurveTimeRange
                // later test for the ".TimeStamp" suffix.
                curve.SetPath(path);
                RequestTimeRangeUpdate();

                return path;
            }
        }

        public void AddCurves(AnimXCurveCollection curves, EntityTypes.TimeLong desireDuration)
        {
            // The source lock is always taken before this collection's lock. The curve instances
            // are shared with the source, not copied. If a key already exists, Dictionary.Add
            // throws partway through the loop, and the curves added before it stay in this
            // collection.
            lock (curves.curveThreadLock)
            {
                lock (curveThreadLock)
                {
                    foreach (var curvePair in curves.pathedCurves)
                    {
                        // A zero duration keeps curves whole. Otherwise each shared curve is
                        // trimmed in place, so the source collection sees the trimmed curve too.
                        if (!desireDuration.IsZero())
                        {
                            curvePair.Value.TrimEnd(desireDuration);
                        }

                        pathedCurves.Add(curvePair.Key, curvePair.Value);
                    }
                }
            }

            RequestTimeRangeUpdate();
        }

        public void CopyCurves(AnimXCurveCollection curves)
        {
            lock (curves.curveThreadLock)
            {
                lock (curveThreadLock)
                {
                    foreach (var curvePair in curves.pathedCurves)
                    {
                        // Each curve is duplicated through Copy, so later edits here do not reach
                        // the source collection. As in AddCurves, a duplicate key throws from Add.
                        pathedCurves.Add(curvePair.Key, curvePair.Value.Copy());
                    }
                }
            }

            RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Returns list of all curves.
        /// </summary>
        /// <returns></returns>
        public List<IAnimationCurve> GetAllCurves()
        {
            // The values are copied into a new list under the lock, so the caller can iterate the
            // result without holding curveThreadLock.
            var _curves = new List<IAnimationCurve>();

            lock (curveThreadLock)
            {
                _curves.AddRange(pathedCurves.Values);
            }

            return _curves;
        }

        /// <summary>
        /// Find a list of curves that match given predicate for path.
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public List<IAnimationCurve> Find(Func<string, bool> predicate)
        {
            List<IAnimationCurve> curves = new List<IAnimationCurve>();

            lock (curveThreadLock)
            {
                foreach (var pair in pathedCurves)
                {
                    // The predicate runs while curveThreadLock is held, so it must not wait on
                    // another thread that needs this lock.
                    if (predicate.Invoke(pair.Key))
                    {
                        curves.Add(pair.Value);
                    }
                }
            }

            return curves;
        }

        /// <summary>
        /// Runs without the lock. The first pass lets every curve restore its own data, and the
        /// second pass links timestamp curves, which relies on the paths being available after the
        /// first pass.
        /// </summary>
        public override void Deserialize()
        {
            base.Deserialize();

            foreach (var curve in pathedCurves.Values)
            {
                curve.Deserialize();
            }

            IAnimationCurve lastTimeCurve = null;

            foreach (IAnimationCurve curve in pathedCurves.Values)
            {
                if (curve.IsTimestampCurveAssigned)
                {
                    // Optimization. Since most curves fetch the same timestamp curve, we can just copy it from last curve.
                    if (lastTimeCurve != null)
                    {
                        curve.SetTimestampCurve(lastTimeCurve);
                        continue;
                    }

                    //search for this curve
                    foreach (var searchCurve in pathedCurves.Values)
                    {
                        // Skipping the curve itself keeps a ".TimeStamp" curve from being linked
                        // to itself.
                        if (ReferenceEquals(searchCurve, curve)) continue;
                        if (string.IsNullOrEmpty(searchCurve.path)) continue;

                        // The search does not stop at the first match. If several paths end in
                        // ".TimeStamp", the last one in dictionary order is linked and then
                        // remembered for every later curve.
                        if (searchCurve.path.EndsWith(".TimeStamp"))
                        {
                            curve.SetTimestampCurve(searchCurve);
                            lastTimeCurve = searchCurve;
                        }
                    }
                }
            }
        }

        public override void Clear()
        {
            lock (curveThreadLock)
            {
                pathedCurves.Clear();
                RequestTimeRangeUpdate();
            }
        }

        public void ShrinkToKeyCount()
        {
            lock (curveThreadLock)
            {
                foreach (var collectionCurve in pathedCurves.Values)
                {
                    collectionCurve.ShrinkToCount();
                }
            }
        }

        public void TrimEnd(EntityTypes.TimeLong endTime)
        {
            lock (curveThreadLock)
            {
                foreach (var collectionCurve in pathedCurves.Values)
                {
                    collectionCurve.TrimEnd(endTime);
                }
            }
        }

        private EntityTypes.TimeLong GetStartTime()
        {
            // All three getters share this block, so whichever one is read first refreshes both
            // the range and the rate.
            if (curvesNeedEvaluation)
            {
                this.EvaluateCurveTimeRange();
                EvaluateCurveFPS();
                curvesNeedEvaluation = false;
            }

            return curvesRawRange.start;
        }

        private EntityTypes.TimeLong GetEndTime()
        {
            if (curvesNeedEvaluation)
            {
                this.EvaluateCurveTimeRange();
                EvaluateCurveFPS();
                curvesNeedEvaluation = false;
            }

            return curvesRawRange.end;
        }

        private EntityTypes.TimeFrameRate GetRate()
        {
            if (curvesNeedEvaluation)
            {
                this.EvaluateCurveTimeRange();
                EvaluateCurveFPS();
                curvesNeedEvaluation = false;
            }

            return curvesRawRate;
        }

        private void EvaluateCurveTimeRange()
        {
            // The range is reset to zero first. A collection that is empty, or that holds only
            // keyless or ".TimeStamp" curves, therefore reports a range of 0 to 0.
            curvesNeedEvaluation = false;

            curvesRawRange.start = EntityTypes.TimeLong.zero;
            curvesRawRange.end = EntityTypes.TimeLong.zero;

            if (pathedCurves.Count == 0) return;

            bool isFirst = true;
            lock (curveThreadLock)
            {
                foreach (var curvePair in pathedCurves)
                {
                    //ignore timestamp only curves
                    if (curvePair.Value.keyCount == 0 || curvePair.Value.path.EndsWith(".TimeStamp")) continue;

                    //init on first
                    if (isFirst)
                    {
                        //init on first
                        isFirst = false;
                        // Example: curves spanning 1–4 s and 2–6 s give a combined range of 1–6 s.
                        curvesRawRange.start = curvePair.Value.startTime;
                        curvesRawRange.end = curvePair.Value.endTime;
                    }
                    else
                    {
                        curvesRawRange.start = EntityTypes.TimeLong.Min(curvesRawRange.start, curvePair.Value.startTime);
                        curvesRawRange.end = EntityTypes.TimeLong.Max(curvesRawRange.end, curvePair.Value.endTime);
                    }
                }
            }
        }

        private EntityTypes.TimeFrameRate EvaluateCurveFPS()
        {
            // Reading rate here does not recurse, because EvaluateCurveTimeRange has already
            // cleared the stale flag and GetRate just returns curvesRawRate.
            if (pathedCurves.Count == 0)
            {
                curvesRawRate = EntityTypes.TimeFrameRate.invalid;
                return rate;
            }

            // -1 marks that no curve has produced an estimate yet.
            double suggestedFps = -1;

            IAnimationCurve[] curves;
            lock (curveThreadLock)
            {
                // The values are copied under the lock, and the slower key sampling below then
                // runs without holding it.
                curves = new IAnimationCurve[pathedCurves.Values.Count];
                pathedCurves.Values.CopyTo(curves, 0);
            }
                
            foreach (var curvePair in curves)
            {
                // A curve needs at least two keys to have any spacing from which to estimate a
                // rate.
                if (curvePair.keyCount >= 2)
                {
                    //search first 5 seconds
                    EntityTypes.TimeLong startTime = curvePair.GetKeyTime(0);

                    // The first pass only counts the keys within 5 s of the first key, to size the
                    // array. The second pass fills it with the same keys in seconds. Example: keys
                    // every 0.5 s from 0 to 10 s give 11 samples, from 0 to 5 s.
                    int samples = 1;
                    for (int k = 1; k < curvePair.keyCount; k++)
                    {
                        if (curvePair.GetKeyTime(k) - startTime > 5d)
                        {
                            break;
                        }
                        samples++;
                    }

                    Span<double> timings = new double[samples];
                    timings[0] = startTime.GetSecondsDouble();
                    int next = 1;
                    for (int k = 1; k < curvePair.keyCount; k++)
                    {
                        EntityTypes.TimeLong time = curvePair.GetKeyTime(k);
                        if (time - startTime > 5d)
                        {
                            break;
                        }

                        timings[next] = time.GetSecondsDouble();
                        next++;
                    }

                    double keyFps = FCurveUtils.CalculateSamplingRate(timings);

                    // Each new estimate is averaged with the running value, so later curves weigh
                    // more. Example: estimates of 30, 60 and 60 give 30, then 45, then 52.5.
                    suggestedFps = suggestedFps < 0 ? keyFps : 0.5 * (suggestedFps + keyFps);
                }
            }

            // When no curve yields a positive estimate, curvesRawRate keeps its previous value. It
            // is reset to invalid only when the collection is empty.
            if (suggestedFps > 0) curvesRawRate = new EntityTypes.TimeFrameRate(suggestedFps);

            return curvesRawRate;
        }
    }
}
