/*
 * Runs a second-order recursive filter one sample at a time: DF2TBiquad sets normalized
 * coefficients, and each ProcessSample call updates two delay values that are kept between calls.
 */
using Entities.Animation.AnimXCurves.Private;
using EntityTypes;

namespace Entities.Animation.AnimXCurves.Filtering {
	public class Biquad {
		public double b0 { get; internal set; }
		public double b1 { get; internal set; }
		public double b2 { get; internal set; }
		public double a1 { get; internal set; }
		public double a2 { get; internal set; }
		private double _z1;
		private double _z2;
		public Biquad() {
			b0 = 0d;
			b1 = 0d;
			b2 = 0d;
			a1 = 0d;
			a2 = 0d;
			
			_z1 = 0d;
			_z2 = 0d;
		}

		public void DF2TBiquad(double B0, double B1, double B2, double A0, double A1, double A2) {
			b0 = B0 / A0;
			b1 = B1 / A0;
			b2 = B2 / A0;
			// Feedback terms are stored negated so ProcessSample can add them, and an A0 of zero
			// gives infinite or NaN coefficients.
			a1 = -(A1 / A0);
			a2 = -(A2 / A0);
		}
		
		public double ProcessSample(double input)
		{
			double output = input * b0 + _z1;
			_z1 = input * b1 + _z2 + a1 * output;
			_z2 = input * b2 + a2 * output;
			return output;
		}

	}
}
