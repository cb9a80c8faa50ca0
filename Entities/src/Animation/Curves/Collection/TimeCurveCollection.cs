using System;
using MessagePack;
using Entities.Animation.AnimXCurves;
using EntityTypes;
using Entities.Helper;

namespace Entities.Animation.Curves.Collection
{
	[MessagePackObject(false)]
	[Obsolete("Replaced by new AnimX based curves.")]
	public class TimeCurveCollection : TypedCurveCollection<EntityTypes.Time, TimeCurve>, ICurveCollectionRangeInfo
	{
		/// <summary>
		/// The range and rate caches are stale until this flag is set; it starts true so the first
		/// read computes them.
		/// </summary>
		[IgnoreMember]
		private bool curvesNeedEvaluation { get; set; } = true;

		[IgnoreMember]
		private TimeRangeLong curvesRawRange { get; set; } = new();

		[IgnoreMember]
		private TimeFrameRate curvesRawRate { get; set; } = TimeFrameRate.invalid;

		#region API

		[IgnoreMember]
		public TimeRangeLong range
		{
			get { return new TimeRangeLong(GetStartTime(), GetEndTime()); }
		}

		[IgnoreMember]
		public TimeFrameRate rate
		{
			get { return GetRate(); }
		}

		/// <summary>
		/// Force recalualte curve ranges.
		/// </summary>
		public void RequestTimeRangeUpdate()
		{
			curvesNeedEvaluation = true;
		}

		public void AddCurves(TimeCurveCollection curves, EntityTypes.TimeLong desireDuration)
		{
			// The source is locked before this collection. Callers locking both in the opposite
			// order can deadlock.
			lock (curves.curveThreadLock)
			{
				lock (curveThreadLock)
				{
					foreach (var curve in curves.pathedCurves.Values)
					{
						if (!desireDuration.IsZero())
						{
							// desireDuration is passed as an object to TrimRight. A zero duration
							// means the curves are kept untrimmed.
							curve.TrimRight(desireDuration);
						}

						// Dictionary.Add throws on a duplicate path, which can leave some curves
						// added and the source still holding them.
						pathedCurves.Add(curve.path, curve);
					}
				}
			}

			RequestTimeRangeUpdate();
		}

		/// <summary>
		/// Force evaulate curves start timecode.
		/// </summary>
		/// <returns>Start timecode.</returns>
		private TimeLong GetStartTime()
		{
			// Mark as done.
			if (curvesNeedEvaluation)
			{
				EvaluateCurveTimeRange();
				EvaluateCurveFPS();
				curvesNeedEvaluation = false;
			}

			return curvesRawRange.start;
		}

		/// <summary>
		/// Force evaulate curves end timecode.
		/// </summary>
		/// <returns>End timecode.</returns>
		private TimeLong GetEndTime()
		{
			// Mark as done.
			if (curvesNeedEvaluation)
			{
				EvaluateCurveTimeRange();
				EvaluateCurveFPS();
				curvesNeedEvaluation = false;
			}

			return curvesRawRange.end;
		}

		/// <summary>
		/// Force evaulate rate.
		/// </summary>
		/// <returns>Curves rate.</returns>
		private TimeFrameRate GetRate()
		{
			// Mark as done.
			if (curvesNeedEvaluation)
			{
				EvaluateCurveTimeRange();
				EvaluateCurveFPS();
				curvesNeedEvaluation = false;
			}

			return curvesRawRate;
		}

		/// <summary>
		/// Cached time ranges do not update if time changes, this is a full calculation and linear so will take an while to evaluate with a lot of curves.
		/// </summary>
		public void EvaluateCurveTimeRange()
		{
			curvesNeedEvaluation = false;

			// The range resets to zero first, so a collection with no keyed curves reports a zero
			// range.
			curvesRawRange.SetStart(Time.zero);
			curvesRawRange.SetEnd(Time.zero);

			if (pathedCurves.Count == 0)
			{
				return;
			}

			TimeRangeLong range = null;

			lock (curveThreadLock)
			{
				foreach (var curve in pathedCurves)
				{
					if (curve.Value.keyCount == 0)
						continue;

					if (range == null)
						range = new TimeRangeLong(curve.Value.startTime.GetSeconds(), curve.Value.endTime.GetSeconds());
					else
						range.Merge(curve.Value.startTime.GetSeconds(), curve.Value.endTime.GetSeconds());
				}
			}

			// If every curve is empty, the zeroed range set above remains.
			if (range != null)
				curvesRawRange = range;

		}

		private TimeFrameRate EvaluateCurveFPS()
		{
			if (pathedCurves.Count == 0)
			{
				curvesRawRate = TimeFrameRate.invalid;
				return this.rate;
			}

			float rate = -1;

			TimeCurve[] curveArray;

			lock (curveThreadLock)
			{
				// The values are copied under the lock so that the key scan below runs without
				// holding it.
				curveArray = new TimeCurve[this.pathedCurves.Values.Count];
				pathedCurves.Values.CopyTo(curveArray, 0);
			}

			foreach (var curve in curveArray)
			{
				// Use the highest key rate found across all curves.

				if (curve.keyCount == 0)
				{
					continue;
				}

				int keyCount = 0;

				Time lastKey = curve.GetKeyAt(0).time;

				Time totalTime = Time.zero;

				for (int i = 1; i < curve.keyCount; ++i)
				{
					// Stop once more than 5 seconds of the curve have been measured.
					if (totalTime > 5f)
						break;
					else
						++keyCount;

					var key = curve.GetKeyAt(i);
					var t = key.time;
					var diff = t.GetSeconds() - lastKey.GetSeconds();

					// A rate is only taken over gaps longer than 1 second. For example, 30 keys
					// spanning 1.2 s give 25 fps. Curves shorter than that add nothing, and the
					// previous rate is kept.
					if (diff > 1f)
					{
						var curveFPS = (float)keyCount / diff;

						rate = rate < 0 ? curveFPS : Math.Max(rate, curveFPS);

						lastKey = t;

						keyCount = 0;

						totalTime += diff;
					}
				}
			}

			// If no rate was found and curves exist, the previously cached rate is left unchanged.
			if (rate > 0)
				curvesRawRate = new TimeFrameRate(rate);

			return this.curvesRawRate;
		}

		#endregion // API

	}
}
