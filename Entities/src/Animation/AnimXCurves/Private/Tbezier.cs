using System;

namespace Entities.Animation.AnimXCurves.Private {
	/// <summary>
	/// Evaluates a cubic Bezier segment as y over x: it first finds the curve parameter t whose x
	/// equals the requested time, then returns y(t).
	/// </summary>
	public static class Tbezier {
		
		private const double EPSILON = 1e-10;
		
		
		/// <summary>
		/// Converts four Bezier control values to power-basis coefficients a2*t^3 + b2*t^2 + c2*t +
		/// d2. Controls 0, 1/3, 2/3, 1 give 0, 0, 1, 0, so x(t) = t.
		/// </summary>
		private static void BezierToPower (double a1, double b1, double c1, double d1, 
		                                   out double a2, out double b2, out double c2, out double d2) {
			double p1, p2, p3;
			p1 = b1 - a1;
			p2 = c1 - b1;
			p3 = d1 - c1;
			double tmp = p2 - p1;
			a2 = p3 - p2 - tmp;
			b2 = tmp + tmp + tmp;
			c2 = p1 + p1 + p1;
			d2 = a1;
		}
		
		
		private static void CheckMonotonic (ref double x1, ref double x2, bool keepFirst)
		{
			// The second value is mirrored so both are measured from their own end key; the last
			// line of the method mirrors it back.
			x2 = 1.0 - x2; // this is actually 1-x1

			// bring x's between 0 and 1 if possible
			if (x1 < 0) {
				x1 = 0.0;
			}

			if (x2 < 0) {
				x2 = 0.0;
			}

			// outside of bounds and evil so we have to take care of it
			if (x1 > 1 || x2 > 1) {
				double delta = x1 * (x1 - 2.0 + x2) + x2 * (x2 - 2) + 1;

				// we're only dealing with convex beziers here
				// we are convex if delta <= 0, a little room for rounding errors
				if (delta + EPSILON > 0)
				{
					if (keepFirst) {
						ConstrainInsideBounds(ref x1, ref x2);
					} else {
						ConstrainInsideBounds(ref x2, ref x1);
					}
				}
			}

			// revert x2 to original
			x2 = 1.0 - x2;
		}

		/// <summary>
		/// Only the second argument is moved unless the first is at or beyond 4/3, in which case
		/// both are replaced by fixed values.
		/// </summary>
		private static void ConstrainInsideBounds (ref double x1, ref double x2)
		{
			if (x1 + EPSILON < 4.0 / 3.0) { // bezier is open
				// y = ax + b , choose largest abs(a) for best precision
				double a = x1 - 2.0;
				double b = x1 - 1;

				// find roots to y = sqrt(x-1)
				double D = Math.Sqrt(a * a - 4.0 * b * b);
				double y1 = (-a + D) * 0.5;

				if (x2 + EPSILON > y1)
				{
					x2 = y1 - EPSILON;
				} else  {
					y1 = (-a - D) * 0.5;

					if (x2 < y1 + EPSILON) {
						x2 = y1 + EPSILON;
					}
				}
			} else {
				// control circle and line intersect in one point
				x1 = 4.0 / 3.0 - EPSILON;
				x2 = 1.0 / 3.0 - EPSILON;
			}
		}

		/// <summary>
		/// Returns the number of real roots, 0 to 2. With a == 0 it falls back to the linear root,
		/// or 0 roots when b is also 0.
		/// </summary>
		private static int QuadraticRoots (double a, double b, double c, out double r1, out double r2)
		{
			int rl = 0; // number of roots
			r1 = 0;
			r2 = 0;

			if (a == 0)
			{
				if (b != 0)
				{
					rl = 1;
					r1 = -c / b;
				}
			} else {
				double d = b * b - 4.0 * a * c;

				if (d >= 0) {
					a *= 2;

					if (d == 0) {
						rl = 1;
						r1 = -b / a;
					} else {
						rl = 2;
						d = Math.Sqrt (d);
						r1 = (-b - d) / a;
						r2 = (-b + d) / a;
					}
				}
			}

			return rl;
		}

		/// <returns>The y-value of the curve at the given time.</returns>
		/// <param name="startX">start x-value, normalized value between 0.0f and 1.0f</param>
		/// <param name="startY">start y-value, normalized value between 0.0f and 1.0f</param>
		/// <param name="x1">Control Point 1: x-value</param>
		/// <param name="y1">Control Point 1: y-value, normalized value between 0.0f and 1.0f</param>
		/// <param name="x2">Control Point 2: x-value</param>
		/// <param name="y2">Control Point 2: y-value, normalized value between 0.0f and 1.0f</param>
		/// <param name="endX">end x-value, normalized value between 0.0f and 1.0f</param>
		/// <param name="endY">end y-value, normalized value between 0.0f and 1.0f</param>
		/// <param name="time">The X-value to evaluate to Y for, normalized value between 0.0f and 1.0f</param>
		public static double Evaluate (double startX, double startY, 
		                               double x1, double y1, 
		                               double x2, double y2, 
		                               double endX, double endY, double time) {
			
			// is it a line? Not really needed, but performance!
			double cX = endX - startX;
			
			// A zero-width span returns 0, not startY, so the divisions below never see a zero
			// denominator.
			if(cX == 0) {
				return 0.0;
			}

			double bX = x1 - startX;
			double aX = x2 - startX;

			// normalize since control points x-coordinates don't have to be 0<=t<=1
			double t1 = bX / cX;
			double t2 = aX / cX;

			bool y_check = true; // y check for control point bounds
			bool x_check = true; // x check for control point bounds

			// special case square bezier function
			if (AnimXMath.Equivalent(t1, 1.0 / 3.0, 1e-06) && AnimXMath.Equivalent(t2, 2.0 / 3.0, 1e-06)) {
				y_check = true; // square bezier, 1:1 mapping, no scaling at linear bezier segments needed
			} else {
				y_check = false;
			}
			
			double t1_init = t1;
			double t2_init = t2;

			// evaluate t where x(t) = time
			// P0 = 0, P3 = 1

			// for maintaining x relation
			// too far outside of bounds
			if (t1 < 0) {
				t1 = 0.0;
			}

			if (t2 > 1) {
				t2 = 1.0;
			}


			if (t1 > 1.0 || t2 < 0.0) {
				CheckMonotonic (ref t1, ref t2, x_check);
			}
			
			if (t1 != t1_init) {
				x1 = startX + t1 * cX;
				if (! AnimXMath.Equivalent(t1_init, 0.0, EPSILON)) {
					// y is scaled by the same ratio as x, so the control stays on its line from
					// the start key. The guard avoids dividing by a t1_init near 0.
					y1 = startY + (y1 - startY) * t1 / t1_init;
				}
			}
			
			if (t2 != t2_init) {
				x2 = startX + t2 * cX;
				if (! AnimXMath.Equivalent(t2_init, 1.0, EPSILON)) {
					// Same scaling for the second control, anchored at the end key.
					y2 = endY - (endY - y2) * (1.0 - t2) / (1.0 - t2_init);
				}
			}
			
			double xa = startX;
			double ya = startY;
			double xb = x1;
			double yb = y1;
			double xc = x2;
			double yc = y2;
			double xd = endX;
			double yd = endY;
			
			// calculate splines
			BezierToPower (0.0, t1, t2, 1.0, out var ca, out var cb, out var cc, out var cd);
			BezierToPower (ya, yb, yc, yd, out var ay, out var by, out var cy, out var dy);

			double t;
			// now for the solution
			// evaluate x(t) for t;
			if (AnimXMath.Equivalent(time, xa, EPSILON)) { // first point
				t = 0.0;
			} else if (AnimXMath.Equivalent(time, xd, EPSILON)) { // last point
				t = 1.0;
			} else {
				// evaluate t through linear interpolation
				t = (time - xa) / (xd - xa);
			}

			if (!y_check) {
				// solve x(t) = time for t
				Span<double> poly = stackalloc double[4];
				poly[3] = ca;
				poly[2] = cb;
				poly[1] = cc;
				// Coefficients go lowest degree first. Subtracting t makes the root the parameter
				// at which x(t) equals the normalized time.
				poly[0] = cd - t;
				
				Span<double> roots = stackalloc double[poly.Length + 1];
				
				
				// use root finding
				int num_roots = Nurbs.PolyZeroes (poly, 3, 0, true, 1, true, roots);
				
				if (num_roots == 1) {
					t = roots[0];
				} else {
					t = 0.0;
				}
			}
			
			// evaluate y(t)
			return ((ay * t + by) * t + cy) * t + dy;
		}
	}

}
