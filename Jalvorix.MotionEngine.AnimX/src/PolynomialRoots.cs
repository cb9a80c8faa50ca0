using System;

namespace Jalvorix.MotionEngine.AnimX;

/// <summary>
/// Real roots of a polynomial inside an interval: the roots of the derivative split the interval
/// into monotonic pieces, and each piece with a sign change is searched with Brent's method.
/// Coefficients are ordered lowest degree first.
/// </summary>
internal static class PolynomialRoots
{
	/// <summary>
	/// Machine precision: the smallest step that still changes 1.0.
	/// </summary>
	private static readonly double s_epsilon = Math.BitIncrement(1.0) - 1.0;

	private static double Horner(ReadOnlySpan<double> p, int degree, double s)
	{
		double h = p[degree];
		while (--degree >= 0)
			h = s * h + p[degree];
		return h;
	}

	private static double Zeroin(double a, double b, double tol, ReadOnlySpan<double> p, int degree)
	{
		double fa = Horner(p, degree, a);
		if (Math.Abs(fa) < s_epsilon)
			return a;

		double fb = Horner(p, degree, b);
		if (Math.Abs(fb) < s_epsilon)
			return b;

		while (true)
		{
			double c = a;
			double fc = fa;
			double d = b - a;
			double e = d;
			do
			{
				if (Math.Abs(fc) < Math.Abs(fb))
				{
					a = b;
					b = c;
					c = a;
					fa = fb;
					fb = fc;
					fc = fa;
				}

				double tol1 = 2.0 * s_epsilon * Math.Abs(b) + 0.5 * tol;
				double xm = 0.5 * (c - b);
				if (!(Math.Abs(xm) > tol1) || fb == 0.0)
					return b;

				if (Math.Abs(e) < tol1 || Math.Abs(fa) <= Math.Abs(fb))
				{
					// bisection
					d = xm;
					e = d;
				}
				else
				{
					double pp, q, r;
					double s = fb / fa;
					if (a == c)
					{
						// linear interpolation
						pp = 2.0 * xm * s;
						q = 1.0 - s;
					}
					else
					{
						// inverse quadratic interpolation
						q = fa / fc;
						r = fb / fc;
						pp = s * (2.0 * xm * q * (q - r) - (b - a) * (r - 1.0));
						q = (q - 1.0) * (r - 1.0) * (s - 1.0);
					}

					if (pp > 0.0)
						q = -q;
					else
						pp = -pp;

					s = e;
					e = d;
					if (2.0 * pp < 3.0 * xm * q - Math.Abs(tol1 * q) && pp < Math.Abs(0.5 * s * q))
					{
						d = pp / q;
					}
					else
					{
						d = xm;
						e = d;
					}
				}

				a = b;
				fa = fb;
				if (Math.Abs(d) > tol1)
					b += d;
				else if (xm > 0.0)
					b += tol1;
				else
					b -= tol1;

				fb = Horner(p, degree, b);
			} while (!(fb * (fc / Math.Abs(fc)) > 0.0));
		}
	}

	/// <summary>
	/// Writes the roots inside [a, b] to <paramref name="roots"/> and returns their count, or -1 when
	/// the polynomial is zero.
	/// </summary>
	public static int Find(ReadOnlySpan<double> poly, int degree, double a, bool aClosed, double b, bool bClosed,
		Span<double> roots)
	{
		int rootCount = 0;
		double right = 0.0;
		double fRight = 0.0;
		double scale = 0.0;

		for (int i = 0; i < degree + 1; i++)
			scale += Math.Abs(poly[i]);

		double tolerance = (Math.Abs(a) + Math.Abs(b)) * (degree + 1) * s_epsilon;
		if (scale <= tolerance)
			return -1;

		int size = Math.Max(22, degree + 2);
		Span<double> p = stackalloc double[size];
		Span<double> derivative = stackalloc double[size];
		Span<double> derivativeRoots = stackalloc double[size];

		// normalized so that the absolute coefficients sum to 1
		for (int i = 0; i < degree + 1; i++)
			p[i] = 1.0 / scale * poly[i];

		// drop vanishing leading coefficients
		while (Math.Abs(p[degree]) < tolerance)
			degree--;

		if (degree == 0)
			return 0;

		if (degree == 1)
		{
			roots[0] = -p[0] / p[1];
			bool afterA = aClosed ? a < roots[0] + tolerance : a < roots[0] - tolerance;
			bool beforeB = bClosed ? b > roots[0] - tolerance : b > roots[0] + tolerance;
			rootCount = afterA && beforeB ? 1 : 0;
			if (rootCount > 0)
			{
				if (aClosed && roots[0] < a)
					roots[0] = a;
				else if (bClosed && roots[0] > b)
					roots[0] = b;
			}

			return rootCount;
		}

		for (int i = 1; i <= degree; i++)
			derivative[i - 1] = i * p[i];

		int derivativeRootCount = Find(derivative, degree - 1, a, false, b, false, derivativeRoots);
		if (derivativeRootCount == -1)
			return 0;

		bool skipNext = false;
		for (int i = 0; i <= derivativeRootCount; i++)
		{
			if (rootCount > degree)
				return rootCount;

			double left, fLeft;
			if (i == 0)
			{
				left = a;
				fLeft = Horner(p, degree, left);
				if (Math.Abs(fLeft) <= tolerance && aClosed)
					roots[rootCount++] = a;
			}
			else
			{
				left = right;
				fLeft = fRight;
			}

			if (i == derivativeRootCount)
			{
				right = b;
				skipNext = false;
			}
			else
			{
				right = derivativeRoots[i];
			}

			fRight = Horner(p, degree, right);

			// a root on a split point is not searched again in the next piece
			if (skipNext)
			{
				skipNext = false;
			}
			else if (Math.Abs(fRight) < tolerance)
			{
				if (i != derivativeRootCount || bClosed)
				{
					roots[rootCount++] = right;
					skipNext = true;
				}
			}
			else if (fLeft < 0.0 && fRight > 0.0 || fLeft > 0.0 && fRight < 0.0)
			{
				roots[rootCount++] = Zeroin(left, right, 0.0, p, degree);
				// merge roots that are too close to each other
				if (rootCount > 1 && roots[rootCount - 2] >= roots[rootCount - 1] - tolerance)
				{
					roots[rootCount - 2] = (roots[rootCount - 2] + roots[rootCount - 1]) * 0.5;
					rootCount--;
				}
			}
		}

		return rootCount;
	}
}
