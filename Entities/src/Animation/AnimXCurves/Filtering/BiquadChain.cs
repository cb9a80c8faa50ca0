/*
 * Runs samples through a cascade of second-order IIR sections and keeps the delay state between
 * calls, so a long signal can be fed in pieces. The per-call coeffs array supplies the section
 * coefficients. Construction or Resize sizes the per-section state arrays, and Reset zeroes them.
 * For each sample, every ProcessBiquad overload feeds section 0 and then each later section in
 * turn, shifts the delays and writes the last section's output. The overloads differ only in how a
 * sample is read and written, and coeffs must hold an entry for every section.
 */
using System.Runtime.CompilerServices;

namespace Entities.Animation.AnimXCurves.Filtering
{
    public class BiquadChain
    {
        public const int MAX_FILTER_ORDER = 6;

        private int _numFilters;
        /// <summary>
        /// _xn1 and _xn2 hold the previous two raw inputs to the first section only. Later sections
        /// take their delayed inputs from the previous section's _yn1 and _yn2, because those past
        /// outputs are exactly its past inputs.
        /// </summary>
        private double _xn1;
        private double _xn2;
        /// <summary>
        /// _yn holds each section's current output, and _yn1 and _yn2 hold its outputs one and two
        /// samples back, with one slot per section.
        /// </summary>
        private double[] _yn;
        private double[] _yn1;
        private double[] _yn2;

        public BiquadChain(int count)
        {
            Allocate(count);
            Reset();
        }

        /// <summary>
        /// Allocates no state arrays, so Resize must be called before any ProcessBiquad.
        /// </summary>
        public BiquadChain()
        {
            _numFilters = 0;
        }

        /// <summary>
        /// Replaces the state arrays with new zero-filled ones but keeps _xn1 and _xn2. Call Reset
        /// for a full restart.
        /// </summary>
        public void Resize(int count)
        {
            Allocate(count);
        }

        public void Reset()
        {
            _xn1 = 0.0;
            _xn2 = 0.0;
            for (int i = 0; i < _numFilters; i++)
            {
                _yn[i] = 0.0;
                _yn1[i] = 0.0;
                _yn2[i] = 0.0;
            }
        }

        /// <summary>
        /// Runs the samples through the cascade of biquad sections.
        /// </summary>
        public void ProcessBiquad(ushort[] input, double[] output, int stride, int count, Biquad[] coeffs)
        {
            int inputIndex = 0;
            int outputIndex = 0;
            // Each raw sample is centred on 32768 and scaled by 3.3/65536: 32768 becomes 0.0,
            // 65535 becomes about 1.65 and 0 becomes -1.65.
            for (int i = 0; i < count; i++)
            {
                // Scale the input sample
                double xn = (input[inputIndex] - 32768) * 3.3 / 65536d;

                // The feedback terms are added, not subtracted, so the a1 and a2 stored in each
                // Biquad must already carry the sign that gives the intended recursion.
                _yn[0] = coeffs[0].b0 * xn + coeffs[0].b1 * _xn1 + coeffs[0].b2 * _xn2 + coeffs[0].a1 * _yn1[0] + coeffs[0].a2 * _yn2[0];

                for (int j = 1; j < _numFilters; j++)
                {
                    _yn[j] = coeffs[j].b0 * _yn[j - 1] + coeffs[j].b1 * _yn1[j - 1] + coeffs[j].b2 * _yn2[j - 1] +
                             coeffs[j].a1 * _yn1[j] + coeffs[j].a2 * _yn2[j];
                }

                // Update output state
                for (int j = 0; j < _numFilters; j++)
                {
                    // All sections are computed before any delay shifts. Shifting inside the
                    // previous loop would overwrite _yn1[j-1] before section j reads it.
                    _yn2[j] = _yn1[j];
                    _yn1[j] = _yn[j];
                }

                // Copy previous input to second delay slot

                _xn2 = _xn1;
                _xn1 = xn;

                // The output is measured in the cascade output
                output[outputIndex] = _yn[_numFilters - 1];

                // Input and output advance by the same stride, so both arrays need at least
                // (count-1)*stride+1 elements. Passing the same array for both works in place,
                // because each slot is read before it is written.
                inputIndex += stride;
                outputIndex += stride;
            }
        }

        /// <summary>
        /// Uses the same recursion as the ushort overload but takes samples as they are, with no
        /// offset or scaling.
        /// </summary>
        public void ProcessBiquad(double[] input, double[] output, int stride, int count, Biquad[] coeffs)
        {
            int inputIndex = 0;
            int outputIndex = 0;
            for (int i = 0; i < count; i++)
            {
                double xn = input[inputIndex];

                _yn[0] = coeffs[0].b0 * xn + coeffs[0].b1 * _xn1 + coeffs[0].b2 * _xn2 + coeffs[0].a1 * _yn1[0] + coeffs[0].a2 * _yn2[0];

                for (int j = 1; j < _numFilters; j++)
                {
                    _yn[j] = coeffs[j].b0 * _yn[j - 1] + coeffs[j].b1 * _yn1[j - 1] + coeffs[j].b2 * _yn2[j - 1] +
                             coeffs[j].a1 * _yn1[j] + coeffs[j].a2 * _yn2[j];
                }

                // Update output state
                for (int j = 0; j < _numFilters; j++)
                {
                    _yn2[j] = _yn1[j];
                    _yn1[j] = _yn[j];
                }

                // Copy previous input to second delay slot

                _xn2 = _xn1;
                _xn1 = xn;

                // The output is measured in the cascade output
                output[outputIndex] = _yn[_numFilters - 1];

                inputIndex += stride;
                outputIndex += stride;
            }
        }
        
        /// <summary>
        /// Filters only the value field of each key and narrows the result to float. Other fields
        /// of outputKeys are not written.
        /// </summary>
        public void ProcessBiquad(KeyInfo[] inputKeys, KeyInfo[] outputKeys, int stride, int count, Biquad[] coeffs)
        {
            int inputIndex = 0;
            int outputIndex = 0;
            for (int i = 0; i < count; i++)
            {
                double xn = inputKeys[inputIndex].value;

                _yn[0] = coeffs[0].b0 * xn + coeffs[0].b1 * _xn1 + coeffs[0].b2 * _xn2 + coeffs[0].a1 * _yn1[0] + coeffs[0].a2 * _yn2[0];

                for (int j = 1; j < _numFilters; j++)
                {
                    _yn[j] = coeffs[j].b0 * _yn[j - 1] + coeffs[j].b1 * _yn1[j - 1] + coeffs[j].b2 * _yn2[j - 1] +
                             coeffs[j].a1 * _yn1[j] + coeffs[j].a2 * _yn2[j];
                }

                // Update output state
                for (int j = 0; j < _numFilters; j++)
                {
                    _yn2[j] = _yn1[j];
                    _yn1[j] = _yn[j];
                }

                // Copy previous input to second delay slot

                _xn2 = _xn1;
                _xn1 = xn;

                // The output is measured in the cascade output
                outputKeys[outputIndex].value = (float)_yn[_numFilters - 1];

                inputIndex += stride;
                outputIndex += stride;
            }
        }

        /// <summary>
        /// Sets the section count and allocates fresh arrays, which C# zero-fills. ProcessBiquad
        /// needs a count of at least 1, because it always reads section 0 and section count-1.
        /// </summary>
        private void Allocate(int count)
        {
            _numFilters = count;
            _yn = new double[_numFilters];
            _yn1 = new double[_numFilters];
            _yn2 = new double[_numFilters];
        }
    }
}
