/*
 * Thrown for a bad curve, and carries that curve so handlers can inspect it.
 */
using System;
using Jalvorix.MotionEngine.CurveAbstraction;

namespace Jalvorix.MotionEngine.Lacs
{
    /// <summary>
    /// Exception Handler of where ICurve is corrupted and raises and exception.
    /// </summary>
    [Serializable]
    public class InvalidCurveException : Exception
    {
        public ICurve Curve { get; }

        /// <summary>
        /// Leaves Curve null.
        /// </summary>
        public InvalidCurveException()
        {
        }

        /// <summary>
        /// The message comes from the curve's ToString. A null curve interpolates as empty, giving
        /// " is not a valid curve".
        /// </summary>
        public InvalidCurveException(ICurve curve)
            : base($"{curve} is not a valid curve")
        {
            this.Curve = curve;
        }
        
        /// <summary>
        /// Uses the caller's message instead of the generated one, and still records the curve.
        /// </summary>
        public InvalidCurveException(ICurve curve, string message)
            : base(message)
        {
            this.Curve = curve;
        }

        public InvalidCurveException(ICurve curve, string message, Exception innerException)
            : base(message, innerException)
        {
            this.Curve = curve;
        }
    }
}
