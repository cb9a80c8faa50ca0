/*
 * Finds the real roots of a polynomial on an interval, which Tbezier uses to solve x(t) = time.
 * PolyZeroes normalizes the coefficients and splits the interval at the roots of the derivative,
 * found by calling itself one degree lower. On each piece whose ends differ in sign it runs a
 * Brent-style search through Zeroin and Zeroin2. Horner1 does every evaluation, and epsilon, the
 * machine precision, sets the tolerances.
 */
using System;

namespace Entities.Animation.AnimXCurves.Private {
	public static class Nurbs {

		private static double epsilon = InitTolerance ();

		private readonly struct Polynomial {
			public readonly double[] p;
			public readonly int deg;

			public Polynomial (double[] p, int deg) {
				this.p = p;
				this.deg = deg;
			}
		}

		// machine precision: smallest step that still changes 1.0
		private static double InitTolerance () {
			// Halves tol until adding it no longer changes 1, then returns the last value that
			// still did, which is 2^-52 for IEEE doubles.
			double one = 1.0;
			double half = 0.5;
			double sum = 0.0;
			double tol = 1.0;
			do {
				tol *= half;
				sum = tol + one;
			} while (sum > one);
			return tol * 2.0;
		}

		// evaluates the polynomial P of degree deg at s
		private static double Horner1 (ReadOnlySpan<double> P, int deg, double s) {
			// P[i] multiplies s^i, so P = {1, 2, 3}, deg 2 and s = 2 give 3, then 8, then 17.
			double h = P[deg];
			while (--deg >= 0) {
				h = s * h + P[deg];
			}
			return h;
		}

		// root of the polynomial between a and b, fa and fb are the values at a and b
		private static double Zeroin2 (double a, double b, double fa, double fb, double tol, ReadOnlySpan<double> parsP, int parsDeg) {
			// Needs fa and fb of opposite sign. c is the far end of the bracket and b the best
			// guess, swapped so that |fb| <= |fc|. A secant or inverse quadratic step is taken
			// when it stays inside the bracket and shrinks fast enough; otherwise the search
			// bisects. If fb takes fc's sign, the outer loop restarts with the previous b as the
			// far end.
			while (true) {
				double c = a;
				double fc = fa;
				double d = b - a;
				double e = d;
				do {
					if (Math.Abs (fc) < Math.Abs (fb)) {
						a = b;
						b = c;
						c = a;
						fa = fb;
						fb = fc;
						fc = fa;
					}
					double tol1 = 2.0 * epsilon * Math.Abs (b) + 0.5 * tol;
					double xm = 0.5 * (c - b);
					if (!(Math.Abs (xm) > tol1) || fb == 0.0) {
						return b;
					}
					if (Math.Abs (e) < tol1 || Math.Abs (fa) <= Math.Abs (fb)) {
						// bisection
						d = xm;
						e = d;
					} else {
						double p, q, r;
						double s = fb / fa;
						if (a == c) {
							// linear interpolation
							p = 2.0 * xm * s;
							q = 1.0 - s;
						} else {
							// inverse quadratic interpolation
							q = fa / fc;
							r = fb / fc;
							p = s * (2.0 * xm * q * (q - r) - (b - a) * (r - 1.0));
							q = (q - 1.0) * (r - 1.0) * (s - 1.0);
						}
						if (p > 0.0) {
							q = -q;
						} else {
							p = -p;
						}
						s = e;
						e = d;
						if (2.0 * p < 3.0 * xm * q - Math.Abs (tol1 * q) && p < Math.Abs (0.5 * s * q)) {
							d = p / q;
						} else {
							d = xm;
							e = d;
						}
					}
					a = b;
					fa = fb;
					// Steps of at least tol1 toward c keep the search from stalling.
					if (Math.Abs (d) > tol1) {
						b += d;
					} else if (xm > 0.0) {
						b += tol1;
					} else {
						b -= tol1;
					}
					fb = Horner1 (parsP, parsDeg, b);
				} while (!(fb * (fc / Math.Abs (fc)) > 0.0));
			}
		}

		private static double Zeroin (double a, double b, double tol, ReadOnlySpan<double> parsP, int parsDeg) {
			double fa = Horner1 (parsP, parsDeg, a);
			if (Math.Abs (fa) < epsilon) {
				return a;
			}
			double fb = Horner1 (parsP, parsDeg, b);
			if (Math.Abs (fb) < epsilon) {
				return b;
			}
			return Zeroin2 (a, b, fa, fb, tol, parsP, parsDeg);
		}

		/// <summary> Finds the roots of the polynomial inside [a, b], returns -1 if the polynomial is zero </summary>
		public static int PolyZeroes (ReadOnlySpan<double> Poly, int deg, double a, bool a_closed, double b, bool b_closed, Span<double> Roots) {
			int rootCount = 0;
			double right = 0.0;
			double fRight = 0.0;
			double scale = 0.0;

			for (int i = 0; i < deg + 1; i++) {
				scale += Math.Abs (Poly[i]);
			}

			// The tolerance grows with the interval's magnitude and the degree, so a = 0, b = 1
			// and deg = 3 give 4 * epsilon. A coefficient sum no larger than this counts as the
			// zero polynomial.
			double tolerance = (Math.Abs (a) + Math.Abs (b)) * (deg + 1) * epsilon;
			if (scale <= tolerance) {
				return -1;
			}

			int size = 22;
			if (deg > 20) {
				size = deg + 2;
			}

			Span<double> p = stackalloc double[size];
			Span<double> derivative = stackalloc double[size];
			Span<double> derivativeRoots = stackalloc double[size];

			// normalize coefficients
			for (int i = 0; i < deg + 1; i++) {
				p[i] = 1.0 / scale * Poly[i];
			}

			// drop vanishing leading coefficients
			while (Math.Abs (p[deg]) < tolerance) {
				deg--;
			}

			if (deg == 0) {
				return 0;
			}

			if (deg == 1) {
				Roots[0] = -p[0] / p[1];
				// A closed end accepts a root up to tolerance outside it and then snaps the root
				// onto that end. An open end requires the root to lie more than tolerance inside.
				bool afterA = a_closed ? a < Roots[0] + tolerance : a < Roots[0] - tolerance;
				bool beforeB = b_closed ? b > Roots[0] - tolerance : b > Roots[0] + tolerance;
				rootCount = afterA && beforeB ? 1 : 0;
				if (rootCount > 0) {
					if (a_closed && Roots[0] < a) {
						Roots[0] = a;
					} else if (b_closed && Roots[0] > b) {
						Roots[0] = b;
					}
				}
			} else {
				// the roots of the derivative split the interval into monotonic parts
				for (int i = 1; i <= deg; i++) {
					derivative[i - 1] = i * p[i];
				}

				// Between consecutive derivative roots the polynomial is monotonic, so each piece
				// holds at most one root.
				int derivativeRootCount = PolyZeroes (derivative, deg - 1, a, false, b, false, derivativeRoots);
				if (derivativeRootCount == -1) {
					return 0;
				}

				bool skipNext = false;
				for (int i = 0; i <= derivativeRootCount; i++) {
					if (rootCount > deg) {
						return rootCount;
					}

					double left, fLeft;
					if (i == 0) {
						left = a;
						fLeft = Horner1 (p, deg, left);
						if (Math.Abs (fLeft) <= tolerance && a_closed) {
							Roots[rootCount++] = a;
						}
					} else {
						left = right;
						fLeft = fRight;
					}

					if (i == derivativeRootCount) {
						right = b;
						skipNext = false;
					} else {
						right = derivativeRoots[i];
					}

					fRight = Horner1 (p, deg, right);

					// A root recorded at a piece's right end is also the start of the next piece,
					// so that piece is skipped to avoid finding the root twice. The final piece,
					// which ends at b, is always checked.
					if (skipNext) {
						skipNext = false;
					} else if (Math.Abs (fRight) < tolerance) {
						if (i != derivativeRootCount || b_closed) {
							Roots[rootCount++] = right;
							skipNext = true;
						}
					} else if (fLeft < 0.0 && fRight > 0.0 || fLeft > 0.0 && fRight < 0.0) {
						Roots[rootCount++] = Zeroin (left, right, 0.0, p, deg);
						// merge roots that are too close to each other
						if (rootCount > 1 && Roots[rootCount - 2] >= Roots[rootCount - 1] - tolerance) {
							Roots[rootCount - 2] = (Roots[rootCount - 2] + Roots[rootCount - 1]) * 0.5;
							rootCount--;
						}
					}
				}
			}

			return rootCount;
		}
	}
}
