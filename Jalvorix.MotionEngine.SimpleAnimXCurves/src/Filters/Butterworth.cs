/*
 * Smooths a float curve in place by sampling it at a fixed step over a time range, low-pass
 * filtering the samples and writing them back as keys. Filter validates input, builds parallel
 * lists of sampled keys and raw floats, and hands the floats to ApplyButterworth. It then blends
 * the filtered values into the keys with a taper near both ends and passes the keys to
 * CurveHelper.ReplaceKeysAtRange. ApplyButterworth runs a second-order pass forward and then
 * backward over padded copies, so the phase shifts of the two passes cancel.
 */
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Time;
using System;
using System.Collections.Generic;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves.Filters
{
	public static class Butterworth
	{
		public static void Filter(
			SimpleFloatCurve curve,
			TimeStruct sampleRate,
			float frequencyCutoff,
			TimeRange? range = null
		)
		{
			ArgumentNullException.ThrowIfNull(curve, nameof(curve));
			ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(frequencyCutoff, 0, nameof(frequencyCutoff));
			ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(sampleRate.Ticks, 0, nameof(sampleRate));

			if (range != null)
			{
				if (range.Value.End < range.Value.Start)
				{
					throw new ArgumentException(
						"Start of given range must be smaller than the End",
						nameof(range)
						);
				}
			}

			// With no range the whole curve is used. An empty curve falls back to a zero-length
			// range, so the branch below evaluates it at zero and the curve ends up with a single
			// zero-valued key.
			var targetRange = range ?? (curve.IsEmpty
				? TimeRange.Zero
				: new TimeRange(curve.StartTime, curve.EndTime));

			var keys = new List<FloatKey>();

			if (targetRange.Start == targetRange.End)
			{
				var key = new FloatKey(targetRange.Start, curve.Evaluate(targetRange.Start));

				keys.Add(key);
			}
			else
			{
				// One slot per step plus one for the end, with at least two. A span of 100 ticks
				// at a 10-tick step gives 100 / 10 + 1 = 11 slots; integer division drops a
				// partial last step.
				var allFloatKeys = new float[Math.Max((int)((targetRange.End - targetRange.Start).Ticks / sampleRate.Ticks) + 1, 2)];

				int counter = 0;
				foreach (var sampleTime in FrameTimeEnumerable.AllFrameTimes(targetRange.Start, targetRange.End, sampleRate))
				{
					var key = new FloatKey(sampleTime, curve.Evaluate(sampleTime));

					keys.Add(key);

					allFloatKeys[counter] = key.Value;

					counter++;
				}

				// allFloatKeys and keys are indexed in parallel below, so the enumerator's count
				// is assumed to match the array length.
				ApplyButterworth(allFloatKeys, sampleRate.GetSeconds<float>(), frequencyCutoff);

				for (int i = 0; i < allFloatKeys.Length; i++)
				{
					// With eight or more samples, the first and last four keys taper from raw to
					// filtered. Index 0 and the last index stay raw, and the next three inward
					// take 25, 50 and 75 percent of the filtered value. Shorter runs take the
					// filtered values directly.
					if(allFloatKeys.Length >= 8)
					{
						if (i == 0)
						{
							keys[i].Value = keys[i].Value;
						}
						else if (i == 1)
						{
							keys[i].Value = keys[i].Value * 0.75f + allFloatKeys[i] * 0.25f;
						}
						else if (i == 2)
						{
							keys[i].Value = (keys[i].Value + allFloatKeys[i]) * 0.5f;
						}
						else if (i == 3)
						{
							keys[i].Value = keys[i].Value * 0.25f + allFloatKeys[i] * 0.75f; ;
						}
						else if (i == allFloatKeys.Length - 1)
						{
							keys[i].Value = (keys[i].Value);
						}
						else if (i == allFloatKeys.Length - 2)
						{
							keys[i].Value = keys[i].Value * 0.75f + allFloatKeys[i] * 0.25f;
						}
						else if (i == allFloatKeys.Length - 3)
						{
							keys[i].Value = (keys[i].Value + allFloatKeys[i]) * 0.5f;
						}
						else if (i == allFloatKeys.Length - 4)
						{
							keys[i].Value = keys[i].Value * 0.25f + allFloatKeys[i] * 0.75f; ;
						}
						else
						{
							keys[i].Value = allFloatKeys[i];
						}
					}
					else
					{
						keys[i].Value = allFloatKeys[i];
					}
				}
			}

			CurveHelper.ReplaceKeysAtRange(curve, keys);
		}

		private static void ApplyButterworth(Span<float> indata, float sampleRateSeconds, float cutoff)
		{
			if (indata.Length < 2) return;

			int size = indata.Length - 1;

			// indata[] has size 'size+1'
			// pad the ends with 2 extra samples where needed below
			var data = new double[size + 4];
			for (var i = 0; i < size; i++)
			{
				data[i + 2] = indata[i];
			}

			// pad both ends with copies of the first and last samples
			data[1] = data[0] = indata[0];

			data[size + 3] = data[size + 2] = indata[size];

			// This is tan(pi * cutoff / sample rate in Hz). At a 1/30 s step and a 6 Hz cutoff,
			// tan(0.2 pi) is about 0.7265, A is about 0.528 and a1 is about 0.207.
			double frequencyTangent = Math.Tan(cutoff * Math.PI / (1 / sampleRateSeconds));
			const double frequencyDiv = 1.414213562; // sqrt(2)

			double A = frequencyTangent * frequencyTangent;
			double a1 = A / (1.0 + frequencyDiv * frequencyTangent + A);
			double a2 = 2.0 * a1;
			double a3 = a1;
			double b1 = -2.0 * (-1.0 + A) / (1.0 + frequencyDiv * frequencyTangent + A);
			double b2 = -(1.0 - frequencyDiv * frequencyTangent + A) / (1.0 + frequencyDiv * frequencyTangent + A);

			// /////////////////////////////////////////////////////
			// filter forward
			var p = new double[size + 4];
			p[1] = p[0] = indata[0]; // auxiliary points at the ends

			for (int i = 2; i < size + 2; i++)
			{
				p[i] = a1 * data[i] + a2 * data[i - 1] + a3 * data[i - 2] + b1 * p[i - 1] + b2 * p[i - 2];
			}

			// pad the end with copies of the last filtered sample
			p[size + 3] = p[size + 2] = p[size + 1];

			// /////////////////////////////////////////////////////
			// filter backwards

			var fltdData = new double[size + 2];
			fltdData[size] = p[size + 2];
			fltdData[size + 1] = p[size + 3];

			// i runs from -(size - 1) up to 0, so -i walks the array from the end back to index 0.
			// Each output uses the already filtered later samples as feedback, starting from the
			// two slots seeded above.
			for (var i = -size + 1; i <= 0; i++)
			{
				fltdData[-i] = a1 * p[-i + 2] + a2 * p[-i + 3] + a3 * p[-i + 4] + b1 * fltdData[-i + 1] + b2 * fltdData[-i + 2];
			}

			// write data into array
			for (int i = 0; i < size; i++)
			{
				indata[i] = (float)fltdData[i];
			}
		}
	}
}
