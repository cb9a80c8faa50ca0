using System;
using Jalvorix.MotionEngine.AnimX.abstractions;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.AnimX;

/// <summary>
/// Evaluates a key-and-tangent float curve: the span around the time (Bézier, Hermite, linear or
/// step), or the pre/post infinity mode outside the keys. Times are worked in seconds, tangents are
/// (seconds, value) directions whose thirds give the Bézier control points.
/// </summary>
public static class FloatCurveEvaluator
{
	private const double OneThird = 1.0 / 3.0;

	public static float Evaluate(IAnimXCurve curve, TimeStruct time)
	{
		ArgumentNullException.ThrowIfNull(curve);

		if (curve.KeyCount <= 0)
			return 0f;

		if (time < curve.StartTime)
			return (float)EvaluateInfinity(curve, time, isPre: true);

		if (time > curve.EndTime)
			return (float)EvaluateInfinity(curve, time, isPre: false);

		return (float)EvaluateInRange(curve, Seconds(time));
	}

	private static double Seconds(TimeStruct time) => (double)time.Ticks / TimeSpan.TicksPerSecond;

	private static TimeStruct FromSeconds(double seconds) =>
		TimeStruct.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));

	/// <summary>
	/// A time at a key evaluates the span ending at that key, which gives the key's value.
	/// </summary>
	private static double EvaluateInRange(IAnimXCurve curve, double seconds)
	{
		var next = curve.FindClosestRightSideKey(FromSeconds(seconds));
		if (next <= 0)
			return curve.GetKeyValueAt(0);

		return EvaluateSpan(curve, seconds, next - 1, next);
	}

	private static double EvaluateSpan(IAnimXCurve curve, double time, int prev, int next)
	{
		curve.GetKeyTangentsAt(prev, out _, out var prevOut);
		curve.GetKeyTangentsAt(next, out var nextIn, out _);

		double startTime = Seconds(curve.GetKeyTimeAt(prev));
		double startValue = curve.GetKeyValueAt(prev);
		double endTime = Seconds(curve.GetKeyTimeAt(next));
		double endValue = curve.GetKeyValueAt(next);

		var spanMethod = prevOut.Type switch
		{
			TangentType.Step => SpanInterpolationMethod.Step,
			TangentType.StepNext => SpanInterpolationMethod.StepNext,
			_ => curve.GetLinearInterpolationAt(prev) ? SpanInterpolationMethod.Linear : SpanInterpolationMethod.Bezier,
		};

		switch (spanMethod)
		{
			case SpanInterpolationMethod.Linear:
				return startValue + (endValue - startValue) * ((time - startTime) / (endTime - startTime));
			case SpanInterpolationMethod.Step:
				return time < endTime ? startValue : endValue;
			case SpanInterpolationMethod.StepNext:
				return endValue;
		}

		// Control points a third of each tangent away from its key.
		double x1 = startTime + prevOut.X * OneThird;
		double y1 = startValue + prevOut.Y * OneThird;
		double x2 = endTime - nextIn.X * OneThird;
		double y2 = endValue - nextIn.Y * OneThird;

		var interpolator = curve.IsWeighted ? CurveInterpolatorMethod.Bezier : CurveInterpolatorMethod.Hermite;
		return interpolator == CurveInterpolatorMethod.Bezier
			? TBezier.Evaluate(startTime, startValue, x1, y1, x2, y2, endTime, endValue, time)
			: Hermite(startTime, startValue, x1, y1, x2, y2, endTime, endValue, time);
	}

	/// <summary>
	/// A cubic with the start value and the slope towards the first control point at the start, and
	/// the end value and the slope from the second control point at the end. A control point on its
	/// key gives slope 0.
	/// </summary>
	private static double Hermite(double startX, double startY, double x1, double y1, double x2, double y2,
		double endX, double endY, double time)
	{
		double xDiff = endX - startX;
		double yDiff = endY - startY;

		double startSlope = x1 - startX != 0 ? (y1 - startY) / (x1 - startX) : 0;
		double endSlope = endX - x2 != 0 ? (endY - y2) / (endX - x2) : 0;

		double a = 1 / (xDiff * xDiff);
		double b = xDiff * startSlope;
		double c = xDiff * endSlope;

		double p0 = (b + c - yDiff - yDiff) * a / xDiff;
		double p1 = (yDiff * 3 - b - b - c) * a;

		double t = time - startX;
		return t * (t * (t * p0 + p1) + startSlope) + startY;
	}

	/// <summary>
	/// Before the first or after the last key. Cycles are counted from the nearer end of the keyed
	/// range: the whole number of ranges passed gives the repetition, the rest the time inside it.
	/// </summary>
	private static double EvaluateInfinity(IAnimXCurve curve, TimeStruct time, bool isPre)
	{
		var type = isPre ? curve.PreInfinityType : curve.PostInfinityType;
		int last = curve.KeyCount - 1;

		double t = Seconds(time);
		double st = Seconds(curve.StartTime);
		double et = Seconds(curve.EndTime);

		if (type == InfinityType.Constant)
			return curve.GetKeyValueAt(isPre ? 0 : last);

		if (type == InfinityType.Linear)
		{
			if (isPre)
			{
				curve.GetKeyTangentsAt(0, out var tanIn, out _);
				return curve.GetKeyValueAt(0) - (st - t) * Slope(tanIn);
			}

			curve.GetKeyTangentsAt(last, out _, out var tanOut);
			return curve.GetKeyValueAt(last) + (t - et) * Slope(tanOut);
		}

		double range = et - st;
		// All keys at one time: there is no range to repeat.
		if (range == 0)
			return curve.GetKeyValueAt(isPre ? 0 : last);

		double ranges = (t - (isPre ? st : et)) / range;
		double whole = Math.Truncate(ranges);
		double offset = range * Math.Abs(ranges - whole);
		// 1 for the first repetition next to the keyed range.
		double repetition = Math.Abs(whole) + 1;

		double evalTime;
		if (type == InfinityType.Oscillate)
		{
			bool mirrored = repetition % 2 != 0;
			if (isPre)
				evalTime = mirrored ? st + offset : et - offset;
			else
				evalTime = mirrored ? et - offset : st + offset;
		}
		else
		{
			evalTime = isPre ? et - offset : st + offset;
		}

		double result = EvaluateInRange(curve, evalTime);

		if (type == InfinityType.CycleRelative)
		{
			double valueDelta = curve.GetKeyValueAt(last) - curve.GetKeyValueAt(0);
			result += (isPre ? -repetition : repetition) * valueDelta;
		}

		return result;
	}

	/// <summary>
	/// Value per second along a tangent; a vertical tangent gives the tangent of 90 degrees.
	/// </summary>
	private static double Slope(Tangent tangent)
	{
		const double epsilon = 1e-10;
		double angle;
		if (Math.Abs(tangent.X) > epsilon)
			angle = Math.Atan(tangent.Y / (double)tangent.X);
		else
			angle = (Math.Abs(tangent.Y) <= epsilon ? 0.0 : Math.Sign(tangent.Y) * 90.0) * Math.PI / 180.0;

		return Math.Tan(angle);
	}
}
