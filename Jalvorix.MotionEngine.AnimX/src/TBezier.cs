using System;

namespace Jalvorix.MotionEngine.AnimX;

/// <summary>
/// A cubic Bézier span read as value over time: finds the curve parameter whose time equals the
/// asked time, then returns the value there. Control points whose time lies outside the span are
/// pulled back so that time keeps increasing along the span.
/// </summary>
internal static class TBezier
{
	private const double Epsilon = 1e-10;

	private static bool Equivalent(double a, double b, double epsilon) => Math.Abs(a - b) <= epsilon;

	/// <summary>
	/// Bézier control values to power-basis coefficients a*t^3 + b*t^2 + c*t + d.
	/// </summary>
	private static void BezierToPower(double a1, double b1, double c1, double d1,
		out double a2, out double b2, out double c2, out double d2)
	{
		double p1 = b1 - a1;
		double p2 = c1 - b1;
		double p3 = d1 - c1;
		double tmp = p2 - p1;
		a2 = p3 - p2 - tmp;
		b2 = tmp + tmp + tmp;
		c2 = p1 + p1 + p1;
		d2 = a1;
	}

	private static void CheckMonotonic(ref double x1, ref double x2, bool keepFirst)
	{
		// x2 is measured from the end key while constraining.
		x2 = 1.0 - x2;

		if (x1 < 0)
			x1 = 0.0;

		if (x2 < 0)
			x2 = 0.0;

		if (x1 > 1 || x2 > 1)
		{
			double delta = x1 * (x1 - 2.0 + x2) + x2 * (x2 - 2) + 1;

			// only convex Béziers (delta <= 0) need constraining, with room for rounding
			if (delta + Epsilon > 0)
			{
				if (keepFirst)
					ConstrainInsideBounds(ref x1, ref x2);
				else
					ConstrainInsideBounds(ref x2, ref x1);
			}
		}

		x2 = 1.0 - x2;
	}

	private static void ConstrainInsideBounds(ref double x1, ref double x2)
	{
		if (x1 + Epsilon < 4.0 / 3.0)
		{
			double a = x1 - 2.0;
			double b = x1 - 1;

			double d = Math.Sqrt(a * a - 4.0 * b * b);
			double y1 = (-a + d) * 0.5;

			if (x2 + Epsilon > y1)
			{
				x2 = y1 - Epsilon;
			}
			else
			{
				y1 = (-a - d) * 0.5;

				if (x2 < y1 + Epsilon)
					x2 = y1 + Epsilon;
			}
		}
		else
		{
			// control circle and line meet in one point
			x1 = 4.0 / 3.0 - Epsilon;
			x2 = 1.0 / 3.0 - Epsilon;
		}
	}

	public static double Evaluate(double startX, double startY,
		double x1, double y1,
		double x2, double y2,
		double endX, double endY, double time)
	{
		double cX = endX - startX;

		// A zero-width span has no inside to evaluate.
		if (cX == 0)
			return 0.0;

		// control point times as fractions of the span
		double t1 = (x1 - startX) / cX;
		double t2 = (x2 - startX) / cX;

		// Controls at a third and two thirds make time linear in the parameter.
		bool linearTime = Equivalent(t1, 1.0 / 3.0, 1e-06) && Equivalent(t2, 2.0 / 3.0, 1e-06);

		double t1Init = t1;
		double t2Init = t2;

		if (t1 < 0)
			t1 = 0.0;

		if (t2 > 1)
			t2 = 1.0;

		if (t1 > 1.0 || t2 < 0.0)
			CheckMonotonic(ref t1, ref t2, true);

		// A moved control keeps its place on the line from its key.
		if (t1 != t1Init && !Equivalent(t1Init, 0.0, Epsilon))
			y1 = startY + (y1 - startY) * t1 / t1Init;

		if (t2 != t2Init && !Equivalent(t2Init, 1.0, Epsilon))
			y2 = endY - (endY - y2) * (1.0 - t2) / (1.0 - t2Init);

		BezierToPower(0.0, t1, t2, 1.0, out var ca, out var cb, out var cc, out var cd);
		BezierToPower(startY, y1, y2, endY, out var ay, out var by, out var cy, out var dy);

		double t;
		if (Equivalent(time, startX, Epsilon))
			t = 0.0;
		else if (Equivalent(time, endX, Epsilon))
			t = 1.0;
		else
			t = (time - startX) / cX;

		if (!linearTime)
		{
			// solve x(t) = time, coefficients lowest degree first
			Span<double> poly = stackalloc double[4];
			poly[3] = ca;
			poly[2] = cb;
			poly[1] = cc;
			poly[0] = cd - t;

			Span<double> roots = stackalloc double[poly.Length + 1];
			int rootCount = PolynomialRoots.Find(poly, 3, 0, true, 1, true, roots);

			t = rootCount == 1 ? roots[0] : 0.0;
		}

		return ((ay * t + by) * t + cy) * t + dy;
	}
}
