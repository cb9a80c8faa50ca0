using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.AnimX;
using System;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves
{
	/// <summary>
	/// Generic base class representing a group of float curves combined into a grouped curve.
	/// <para>This will always have the same amount of curves: <see cref="CurveCount"/></para>
	/// <para>When searching for Keys, they will be at the same index in each curve (if they exist)</para>
	/// </summary>
	/// <typeparam name="T">Type of Curves to be used. These should implement <see cref="IAnimXCurve"/> and <see cref="ICurve{TValue}"/> with TValue float</typeparam>
	public abstract class FloatCurveGroup<T> where T : IAnimXCurve, ICurve<float>, new()
	{
		/// <summary>
		/// <para>Returns the amount of float curve separations </para>
		/// <para>E.g. 3 of these are used to create an Position curve</para>
		/// </summary>
        public int CurveCount => _curves.Length;

        /// <summary>
        /// Each slot is filled by the constructor with a new T, but EvaluateInternal still skips
        /// null slots, so a derived class may clear one.
        /// </summary>
        protected T[] _curves;

		/// <summary>
        /// Returns the internal array of all of the curves used to will be the same length as <see cref="CurveCount"/>
        /// <para>This is for access to all curves, so that methods such as <see cref="SimpleFloatCurve.FindClosestRightSideKey(TimeStruct)"/> can be done
		/// on specific components e.g. the Y axis of a position curve</para>
		/// </summary>
		/// <returns> All of the curves used internally</returns>
        public T[] GetCurves() => _curves;

		/// <summary>
		/// True if every curve is missing or empty
		/// </summary>
		public bool IsEmpty => Array.TrueForAll(_curves, curve => curve == null || curve.IsEmpty);

		/// <summary>
		/// Earliest start between the non-empty curves, or zero when the group is empty
		/// </summary>
		public TimeStruct GetStartTime()
		{
			long time = long.MaxValue;
			foreach (var curve in _curves)
			{
				if (curve != null && !curve.IsEmpty)
					time = Math.Min(time, curve.GetStartTime().Ticks);
			}

			return time == long.MaxValue ? TimeStruct.Zero : TimeStruct.FromTicks(time);
		}

		/// <summary>
		/// Latest end between the non-empty curves, or zero when the group is empty
		/// </summary>
		public TimeStruct GetEndTime()
		{
			long time = long.MinValue;
			foreach (var curve in _curves)
			{
				if (curve != null && !curve.IsEmpty)
					time = Math.Max(time, curve.GetEndTime().Ticks);
			}

			return time == long.MinValue ? TimeStruct.Zero : TimeStruct.FromTicks(time);
		}

        /// <summary>
        /// The count fixes CurveCount for the lifetime of the group; 3 gives a vector group and 4 a
        /// quaternion group.
        /// </summary>
        public FloatCurveGroup(int count)
        {
            _curves = new T[count];

            // Must run after the array is allocated; callers such as SetKey index the curves
            // without null checks.
            InitAllCurves();
        }

		/// <summary>
		/// Performs the evaluation on all internal float curves and writes each result
		/// into the matching slot of <paramref name="curveValues"/>
		/// </summary>
		/// <param name="time">Time at which the curves are evaluated</param>
		/// <param name="curveValues">Receives one value per curve; slots of missing curves keep their value</param>
        protected void EvaluateInternal(TimeStruct time, Span<float> curveValues)
        {
            // Writes only the first CurveCount slots, so curveValues must be at least that long or
            // the indexer throws.
            for (int curveIndex = 0; curveIndex < CurveCount; curveIndex++)
            {
				// A skipped slot keeps the caller's preset value, which is how the scale curve
				// defaults to 1 and the rotation curve's W defaults to 1.
				if (_curves[curveIndex] != null)
					curveValues[curveIndex] = _curves[curveIndex].Evaluate(time);
            }
        }

        private void InitAllCurves()
        {
            for (int curveIndex = 0; curveIndex < _curves.Length; curveIndex++)
            {
                _curves[curveIndex] = new T { };
            }
        }
    }
}
