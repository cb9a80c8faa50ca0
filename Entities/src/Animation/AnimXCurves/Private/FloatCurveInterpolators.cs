/*
 * Evaluates one curve segment at time, given its start point, two control points and end point,
 * with several easing shapes. Sine and Parabolic use only the control points' x offsets from the
 * ends, as the widths of an ease-in and an ease-out zone around a straight middle. Log also uses
 * their y offsets to bend the result exponentially. Bezier defers to Tbezier.Evaluate, and Hermite
 * turns the control points into end slopes.
 */
using System;

namespace Entities.Animation.AnimXCurves.Private {
    public static class FloatCurveInterpolators {
        /// <summary>
        /// Average height of a quarter sine wave relative to its peak: a cosine zone of width d
        /// rises as much as a straight line of width d * ALPHA at the zone's end slope.
        /// </summary>
        private const double ALPHA = 2.0 / Math.PI;
        private const double EPSILON = 1e-10;

        public static double Sine(double startX, double startY,
            double x1, double y1,
            double x2, double y2,
            double endX, double endY, double time) {
            double x = time;
            double lx = startX;
            double ly = startY;

            if (x == lx)
                return ly;

            double rx = endX;
            double ry = endY;

            if (x == rx)
                return ry;

            // Reasonable defaults
            double xdiff = rx - lx;
            // dx1 and dx2 are the zone widths; the clamping below keeps each one non-negative and
            // keeps their sum within xdiff, so the two zones never overlap.
            double dx1 = x1 - startX;
            double dx2 = endX - x2;

            // Clamp X range
            if (dx1 < 0f) {
                dx1 = 0f;
            }
            else if (dx1 > xdiff) {
                dx1 = xdiff;
            }

            if (dx2 < 0f) {
                dx2 = 0f;
            }
            else if (dx2 > xdiff - dx1) {
                dx2 = xdiff - dx1;
            }

            // What fraction of the Y space do we have over the X space?
            double yratio = (ry - ly) / (xdiff - (dx1 + dx2) * (1 - ALPHA));
            // yratio is the slope of the middle part. The divisor counts each ease zone by its
            // straight equivalent dx * ALPHA, so the three parts together rise exactly ry - ly and
            // meet with equal slopes. With both zones 0, the result is a plain line of slope (ry -
            // ly) / xdiff.
            double lxb_1 = lx + dx1;
            double rxb_2 = rx - dx2;

            if (x < lxb_1) {
                return ly + yratio * dx1 * ALPHA * (1 - Math.Cos((x - lx) * Math.PI / 2 / dx1));
            }

            if (x > rxb_2) {
                return ry - yratio * dx2 * ALPHA * (1 - Math.Cos((rx - x) * Math.PI / 2 / dx2));
            }

            return ly + yratio * (dx1 * ALPHA + x - lxb_1);
        }

        public static double Parabolic(double startX, double startY,
            double x1, double y1,
            double x2, double y2,
            double endX, double endY, double time) {
            double x = time;
            double lx = startX;
            double ly = startY;

            if (x == lx)
                return ly;

            double rx = endX;
            double ry = endY;

            if (x == rx)
                return ry;

            // Reasonable defaults
            double xdiff = rx - lx;
            double dx1 = x1 - startX;
            double dx2 = endX - x2;

            // Clamp X range
            if (dx1 < 0) {
                dx1 = 0;
            }
            else if (dx1 > xdiff) {
                dx1 = xdiff;
            }

            if (dx2 < 0) {
                dx2 = 0;
            }
            else if (dx2 > xdiff - dx1) {
                dx2 = xdiff - dx1;
            }

            // What fraction of the Y space do we have over the X space?
            double yratio = (ry - ly) / (xdiff - 0.5 * (dx1 + dx2));
            // Here each parabolic zone counts as half its width. For example, lx = 0, rx = 1 and
            // dx1 = dx2 = 0.5 give yratio = 2 * (ry - ly); time 0.5 reaches the last branch and
            // returns the midpoint ry - 0.5 * (ry - ly).
            double lxb_1 = lx + dx1;
            double rxb_2 = rx - dx2;

            if (x < lxb_1) {
                double dif = x - lx;
                return ly + yratio * dif * dif / (2f * dx1);
            }
            else if (x < rxb_2) {
                return ly + yratio * (.5f * dx1 + x - lxb_1);
            }
            else {
                double dif = rx - x;
                return ry - yratio * dif * dif / (2f * dx2);
            }
        }

        public static double Log(
            double startX, double startY,
            double x1, double y1,
            double x2, double y2,
            double endX, double endY, double time) {
            // Use a combination of log and parabolic ease for a more natural look

            double x = time;
            double lx = startX;
            double rx = endX;
            double xdiff = rx - lx;

            if (x == lx)
                return startY;
            if (x == rx)
                return endY;

            // Reasonable defaults
            double dx1 = x1 - startX;
            double dy1 = y1 - startY;
            double dx2 = endX - x2;
            double dy2 = y2 - endY;

            // Clamp X range
            if (dx1 < 0) {
                dx1 = 0;
            }
            else if (dx1 > xdiff) {
                dx1 = xdiff;
            }

            if (dx2 < 0) {
                dx2 = 0;
            }
            else if (dx2 > xdiff - dx1) {
                dx2 = xdiff - dx1;
            }


            if (dy2 <= 0) // avoid undefined vals 0f
                dy2 = 1;

            if (dy1 <= 0)
                dy1 = 1;

            double base_ = dy2 / dy1;
            double f = startY;
            double t = endY;
            double lxb_1 = lx + dx1;
            double rxb_2 = rx - dx2;
            // a is the progress from 0 at lx to 1 at rx, shaped like Sine but with a sine
            // ease-out. At x = rx the three terms sum to the divisor, so a is exactly 1.
            double yration = 1f / (xdiff - (dx1 + dx2) * (1 - ALPHA));
            double a;
            if (x < lxb_1) {
                a = yration * dx1 * ALPHA * (1f - Math.Cos((x - lx) * Math.PI / 2 / dx1));
            }
            else if (x > rxb_2) {
                a = yration * (dx1 * ALPHA + (rxb_2 - lxb_1) + dx2 * ALPHA * Math.Sin((x - rxb_2) * Math.PI / 2 / dx2));
            }
            else {
                a = yration * (dx1 * ALPHA + x - lxb_1);
            }

            // The remap (base_^a - 1) / (base_ - 1) keeps 0 and 1 fixed and bends the values
            // between them, so base_ = 4 and a = 0.5 give 1/3. The remap is skipped when base_ is
            // equivalent to 1, since its divisor would vanish.
            if (!AnimXMath.Equivalent(base_, 1f, EPSILON)) // if uniformly linear - no interpolation
                a = (Math.Exp(Math.Log(base_) * a) - 1f) / (base_ - 1f);

            return f + (t - f) * a;
        }

        public static double Bezier(
            double startX, double startY,
            double x1, double y1,
            double x2, double y2,
            double endX, double endY, double time) {
            return Tbezier.Evaluate(startX, startY, x1, y1, x2, y2, endX, endY, time);
        }

        public static unsafe double Hermite(double startX, double startY,
            double x1, double y1,
            double x2, double y2,
            double endX, double endY, double time) {
            double p0x = startX;
            double p0y = startY;
            double p1x = x1;
            double p1y = y1;
            double p2x = x2;
            double p2y = y2;
            double p3x = endX;
            double p3y = endY;

            double xDiff = p3x - p0x;
            double yDiff = p3y - p0y;

            // c1y is the slope from the start point to the first control point, and c2y is the
            // slope from the second control point to the end point. A zero x distance leaves that
            // slope at 0.
            double c1x = p1x - p0x;
            double c1y = 0;

            if (c1x != 0)
                c1y = (p1y - p0y) / c1x;
            
            c1x = p3x - p2x;

            double c2y = 0;
            
            if (c1x != 0f)
                c2y = (p3y - p2y) / c1x;
            
            double a = 1 / (xDiff * xDiff);
            double b = xDiff * c1y;
            double c = xDiff * c2y;

            // x(t) = (p_3 - 3p_2 + 3p_1 - p_0)*t^3 + (3p_2 - 6p_1 + 3p_0)*t^2 + (3p_1 - 3p_0)*t + p_0
            // solve for t;
            
            const int ctrlPts = 4;
            Span<double> p = stackalloc double[ctrlPts];
            // These coefficients define a cubic in u = time - p0x with y(0) = p0y, y'(0) = c1y,
            // y(xDiff) = p3y and y'(xDiff) = c2y. For example, p0 = (0, 0), p3 = (1, 1) and zero
            // slopes give 3u^2 - 2u^3, which is 0.5 at u = 0.5.
            p[0] = ((b + c - yDiff - yDiff)) * a / xDiff;
            p[1] = ((yDiff * 3 - b - b - c)) * a;
            p[2] = c1y;
            p[3] = p0y;
           
            double t = (time - p0x);
            t = (t * (t * (t * p[0] + p[1]) + p[2]) + p[3]);
            return t;
        }
        
        
    }
}
