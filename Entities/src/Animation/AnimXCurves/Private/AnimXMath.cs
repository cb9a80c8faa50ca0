using System;
using System.Runtime.CompilerServices;
using Entities.Animation.AnimXCurves.Private;
using EntityTypes;

namespace Entities.Animation.AnimXCurves.Private
{
	public static class AnimXMath
	{
		/// <summary>
		/// Double-precision constants shared by curve math; kDblEpsilonSqr is kDblEpsilon squared.
		/// </summary>
		public const double kPI = 3.1415926535897931;
		public const double kSlerpThreshold = 0.00001;
		public const double kDblEpsilonSqr = 1e-20;
		public const double kDblEpsilon = 1e-10;
		public const double kOneThird = 1.0 / 3.0;

		/// <summary>
		/// Inclusive tolerance test: values exactly epsilon apart count as equivalent.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool Equivalent(double a, double b, double epsilon = kDblEpsilon)
		{
			return Math.Abs(a - b) <= epsilon;
		}

		/// <summary>
		/// Like C modf: truncates toward zero, so the fraction keeps the sign of x; e.g. -1.25 gives
		/// intpart -1 and returns -0.25.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double Modf(double x, out double intpart)
		{
			intpart = Math.Truncate(x);
			return x - intpart;
		}
	}
}
