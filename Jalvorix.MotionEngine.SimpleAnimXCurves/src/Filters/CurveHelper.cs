/*
 * Merges a time-ordered run of keys into a curve. Existing keys inside the run's first-to-last
 * span are removed, and the run is inserted after the last remaining key at or before its start.
 * When the span covers the whole curve, the key list is replaced outright.
 */
using Jalvorix.MotionEngine.Time;
using System.Collections.Generic;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves.Filters
{
	internal static class CurveHelper
	{
		internal static void ReplaceKeysAtRange(this SimpleFloatCurve curve, List<FloatKey> keys)
		{
			var range = TimeRange.FromTicks(
				keys[0].Time.Ticks, 
				keys[keys.Count - 1].Time.Ticks
				);

			if (
				curve.KeyCount > 0 &&
				range.Includes(curve.StartTime, true) &&
				range.Includes(curve.EndTime, true)
			)
			{
				curve.Keys.Clear();
				curve.Keys.AddRange(keys);
				return;
			}

			for (int i = 0; i < curve.Keys.Count; i++)
			{
				var key = curve.Keys[i];
				if (!range.Includes(key.Time, true))
				{
					continue;
				}

				curve.Keys.RemoveAt(i);
				i--;
			}

			int index;

			for (index = 0;
				index < curve.KeyCount && curve.Keys[index].Time <= range.Start;
				index++)
			{ }

			curve.Keys.InsertRange(index, keys);
		}
	}
}
