using System;
using System.Collections.Generic;
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.CurveFitter;

/// <summary>
/// Replaces a float curve's keys by fewer keys joined by cubic Bézier spans that stay within a
/// maximum error of the original curve.
/// </summary>
public static class SimpleCurveFit
{
	/// <summary>
	/// Samples checked inside each span of the original curve, besides its keys.
	/// </summary>
	private const int SamplesPerSpan = 3;

	/// <summary>
	/// Fits <paramref name="curve"/> in place. The kept keys are original keys with their values and
	/// times; a span's Bézier control points are written as absolute (seconds, value) points: the
	/// out tangent of the key before it and the in tangent of the key after it. The first key's in
	/// tangent and the last key's out tangent stay as they were.
	/// </summary>
	/// <returns>False, leaving the curve unchanged, when it has fewer than 3 keys, two keys share a
	/// time, or a span of the original can't be matched within <paramref name="maxError"/>.</returns>
	public static bool TryFitFloatCurve(SimpleFloatCurve curve, float maxError)
	{
		ArgumentNullException.ThrowIfNull(curve);

		int keyCount = curve.KeyCount;
		if (keyCount < 3)
			return false;

		for (int i = 1; i < keyCount; i++)
		{
			if (curve.Keys[i].Time <= curve.Keys[i - 1].Time)
				return false;
		}

		// Original curve sampled at every key and SamplesPerSpan points inside each span; key k is
		// sample k * stride.
		const int stride = SamplesPerSpan + 1;
		int sampleCount = (keyCount - 1) * stride + 1;
		var times = new double[sampleCount];
		var values = new double[sampleCount];
		for (int k = 0; k < keyCount - 1; k++)
		{
			long start = curve.Keys[k].Time.Ticks;
			long span = curve.Keys[k + 1].Time.Ticks - start;
			for (int j = 0; j < stride; j++)
			{
				var time = TimeStruct.FromTicks(start + span * j / stride);
				times[k * stride + j] = time.GetSeconds<double>();
				values[k * stride + j] = curve.Evaluate(time);
			}
		}

		times[sampleCount - 1] = curve.EndTime.GetSeconds<double>();
		values[sampleCount - 1] = curve.Evaluate(curve.EndTime);

		var slopes = EstimateSlopes(times, values, keyCount, stride);

		var fitted = new List<Segment>();
		var pending = new Stack<(int First, int Last)>();
		pending.Push((0, keyCount - 1));

		while (pending.Count > 0)
		{
			var (first, last) = pending.Pop();
			int from = first * stride;
			int to = last * stride;

			// Smooth join first: the original's slope at both keys.
			var segment = SegmentFromSlopes(times, values, from, to, slopes[first], slopes[last]);
			var (error, worst) = MaxError(times, values, from, to, segment);

			if (error > maxError)
			{
				var leastSquares = SegmentFromLeastSquares(times, values, from, to);
				var (lsError, lsWorst) = MaxError(times, values, from, to, leastSquares);
				if (lsError < error)
				{
					segment = leastSquares;
					error = lsError;
					worst = lsWorst;
				}
			}

			if (error <= maxError)
			{
				fitted.Add(segment with { First = first, Last = last });
				continue;
			}

			// A single span of the original that can't be matched: no fit.
			if (last - first < 2)
				return false;

			// Split at the key nearest the worst sample.
			int split = Math.Clamp((int)Math.Round((double)worst / stride), first + 1, last - 1);
			pending.Push((split, last));
			pending.Push((first, split));
		}

		fitted.Sort((a, b) => a.First.CompareTo(b.First));

		var keys = new List<FloatKey>(fitted.Count + 1);
		for (int i = 0; i < fitted.Count; i++)
		{
			var segment = fitted[i];
			var startKey = curve.Keys[segment.First];
			var endKey = curve.Keys[segment.Last];
			double startSeconds = times[segment.First * stride];
			double endSeconds = times[segment.Last * stride];
			double third = (endSeconds - startSeconds) / 3.0;

			startKey.TangentOut = new Tangent((float)(startSeconds + third), (float)segment.Control1) { Type = TangentType.Fixed };
			endKey.TangentIn = new Tangent((float)(endSeconds - third), (float)segment.Control2) { Type = TangentType.Fixed };

			keys.Add(startKey);
			if (i == fitted.Count - 1)
				keys.Add(endKey);
		}

		curve.Keys.Clear();
		curve.Keys.AddRange(keys);
		return true;
	}

	/// <summary>
	/// A Bézier span between two original keys with its control points at a third and two thirds of
	/// the span's time, so that time runs linearly along it; only the control values are fitted.
	/// </summary>
	private readonly record struct Segment(double Control1, double Control2)
	{
		public int First { get; init; }
		public int Last { get; init; }
	}

	private static double[] EstimateSlopes(double[] times, double[] values, int keyCount, int stride)
	{
		var slopes = new double[keyCount];
		for (int k = 0; k < keyCount; k++)
		{
			int before = Math.Max(k - 1, 0) * stride;
			int after = Math.Min(k + 1, keyCount - 1) * stride;
			slopes[k] = (values[after] - values[before]) / (times[after] - times[before]);
		}

		return slopes;
	}

	private static Segment SegmentFromSlopes(double[] times, double[] values, int from, int to,
		double startSlope, double endSlope)
	{
		double third = (times[to] - times[from]) / 3.0;
		return new Segment(values[from] + startSlope * third, values[to] - endSlope * third);
	}

	/// <summary>
	/// The control values that minimise the squared error over the samples of the span, with both
	/// ends on the original keys.
	/// </summary>
	private static Segment SegmentFromLeastSquares(double[] times, double[] values, int from, int to)
	{
		double a11 = 0, a12 = 0, a22 = 0, r1 = 0, r2 = 0;
		double duration = times[to] - times[from];
		for (int i = from; i <= to; i++)
		{
			double u = (times[i] - times[from]) / duration;
			Bernstein(u, out var b0, out var b1, out var b2, out var b3);
			double residual = values[i] - b0 * values[from] - b3 * values[to];
			a11 += b1 * b1;
			a12 += b1 * b2;
			a22 += b2 * b2;
			r1 += b1 * residual;
			r2 += b2 * residual;
		}

		double determinant = a11 * a22 - a12 * a12;
		return new Segment((r1 * a22 - r2 * a12) / determinant, (a11 * r2 - a12 * r1) / determinant);
	}

	private static (double Error, int Worst) MaxError(double[] times, double[] values, int from, int to, Segment segment)
	{
		double error = 0;
		int worst = from;
		double duration = times[to] - times[from];
		for (int i = from; i <= to; i++)
		{
			double u = (times[i] - times[from]) / duration;
			Bernstein(u, out var b0, out var b1, out var b2, out var b3);
			double value = b0 * values[from] + b1 * segment.Control1 + b2 * segment.Control2 + b3 * values[to];
			double difference = Math.Abs(value - values[i]);
			if (difference > error)
			{
				error = difference;
				worst = i;
			}
		}

		return (error, worst);
	}

	private static void Bernstein(double u, out double b0, out double b1, out double b2, out double b3)
	{
		double v = 1 - u;
		b0 = v * v * v;
		b1 = 3 * u * v * v;
		b2 = 3 * u * u * v;
		b3 = u * u * u;
	}
}
