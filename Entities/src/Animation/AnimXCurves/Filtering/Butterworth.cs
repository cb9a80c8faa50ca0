/*
 * Designs digital Butterworth filters as cascades of second-order sections and runs signals
 * through them. Coefficients starts from the analog low-pass prototype poles and pre-warps the
 * cutoffs. It then maps the prototype to a low-pass, high-pass, band-pass or band-stop shape and
 * applies the bilinear transform while tracking gain. Finally it pairs zeros and poles into
 * sections stored in _ba and builds the Biquad array. LoPass, HiPass, BandPass and BandStop call
 * it, fold the overall gain into the first section and create a fresh BiquadChain, so one of them
 * must run before Sosfilt or SosFilter. The instance fields carry intermediate state between these
 * steps, so one instance holds one design at a time.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Serilog;

namespace Entities.Animation.AnimXCurves.Filtering
{
    public class Butterworth
    {
        /// <summary>
        /// Coefficients handles only kLoPass through kBandStop and returns false for any other
        /// value.
        /// </summary>
        public enum FILTER_TYPE
        {
            kNoType = 10000,
            kLoPass = 10001,
            kHiPass = 10002,
            kBandPass = 10003,
            kBandStop = 10004,
            kLoShelf = 10005,
            kHiShelf = 10006,
            kParametric = 10007
        }

        private double _f1;
        private double _f2;
        private double _fs;
        private int _numPoles;
        private int _numZeros;
        private int _numBiquads;
        /// <summary>
        /// _zeros and _poles hold the working roots through every design stage, and _numZeros and
        /// _numPoles say how many entries are live.
        /// </summary>
        private Complex[] _zeros;
        private Complex[] _poles;
        private Biquad[] _coeffs;
        private BiquadChain _filtProc;
        private double _wc;
        private double _bw;
        private double _gain;
        private double _preBLTgain;
        private double _overallGain;
        /// <summary>
        /// _ba holds the overall gain at index 0, followed by four values per section: the two
        /// numerator terms, then the two denominator terms.
        /// </summary>
        private double[] _ba;
        private readonly ILogger _logger;

        public Butterworth()
        {
            _numBiquads = 0;
            _ba = null;
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<Butterworth>();
        }

        /// <summary>
        /// Stores the raw frequencies, but Coefficients replaces _f1 and _f2 with pre-warped
        /// values. Coefficients swaps the cutoffs into ascending order and the low-pass shape uses
        /// _f2, so the larger of f1 and f2 sets the cutoff.
        /// </summary>
        public bool LoPass(double fs, double f1, double f2, int filterOrder)
        {
            _fs = fs;
            _f1 = f1;
            _f2 = f2;

            var stat = Coefficients(FILTER_TYPE.kLoPass, fs, f1, f2, filterOrder, ref _coeffs, ref _overallGain);

            // Scaling the first section's numerator applies the overall gain once for the whole
            // cascade, so the chain needs no separate output gain.
            _coeffs[0].b0 *= _overallGain;
            _coeffs[0].b1 *= _overallGain;
            _coeffs[0].b2 *= _overallGain;

            // A new chain with zeroed state replaces any previous one, so filtering restarts from
            // rest after each design.
            _filtProc = new BiquadChain(_numBiquads);
            _filtProc.Reset();

            return stat;
        }

        /// <summary>
        /// As in LoPass, the high-pass corner comes from the larger of f1 and f2.
        /// </summary>
        public bool HiPass(double fs, double f1, double f2, int filterOrder)
        {
            var stat = Coefficients(FILTER_TYPE.kHiPass, fs, f1, f2, filterOrder, ref _coeffs, ref _overallGain);

            _coeffs[0].b0 *= _overallGain;
            _coeffs[0].b1 *= _overallGain;
            _coeffs[0].b2 *= _overallGain;

            _filtProc = new BiquadChain(_numBiquads);
            _filtProc.Reset();

            return stat;
        }

        private bool BandPass(double fs, double f1, double f2, int filterOrder)
        {
            var stat = Coefficients(FILTER_TYPE.kBandPass, fs, f1, f2, filterOrder, ref _coeffs, ref _overallGain);

            _coeffs[0].b0 *= _overallGain;
            _coeffs[0].b1 *= _overallGain;
            _coeffs[0].b2 *= _overallGain;

            _filtProc = new BiquadChain(_numBiquads);
            _filtProc.Reset();

            return stat;
        }

        private bool BandStop(double fs, double f1, double f2, int filterOrder)
        {
            var stat = Coefficients(FILTER_TYPE.kBandStop, fs, f1, f2, filterOrder, ref _coeffs, ref _overallGain);

            _coeffs[0].b0 *= _overallGain;
            _coeffs[0].b1 *= _overallGain;
            _coeffs[0].b2 *= _overallGain;

            _filtProc = new BiquadChain(_numBiquads);
            _filtProc.Reset();

            return stat;
        }

        /// <summary>
        /// Delay state persists in _filtProc between calls, so consecutive calls continue one
        /// signal until a new design restarts it. The ushort overload applies the chain's fixed
        /// input offset and scale.
        /// </summary>
        public void Sosfilt(ushort[] sample, double[] result, int length)
        {
            _filtProc.ProcessBiquad(sample, result, 1, length, _coeffs);
        }
        
        public void Sosfilt(double[] sample, double[] result, int length)
        {
            _filtProc.ProcessBiquad(sample, result, 1, length, _coeffs);
        }
        
        /// <summary>
        /// Filters the value of each key in order with stride 1 and writes floats into result.
        /// </summary>
        public void SosFilter(KeyInfo[] sample, KeyInfo[] result, int length)
        {
            _filtProc.ProcessBiquad(sample, result, 1, length, _coeffs);
        }

        /// <summary>
        /// Places the analog prototype poles on the left half of the unit circle as conjugate pairs
        /// in adjacent slots, and appends the real pole -1 last for odd orders. For order 3, theta
        /// = pi/6 gives -0.5 ± 0.866i, followed by -1.
        /// </summary>
        private List<Complex> PrototypeAnalogLowPass(int filterOrder)
        {
            var p = new List<Complex>(12);
            for (int k = 0; k < filterOrder / 2; k++)
            {
                double theta = (2.0 * k + 1) * Math.PI / (2.0 * filterOrder);
                double real = -Math.Sin(theta);
                double imag = Math.Cos(theta);

                p.Add(new Complex(real, imag));
                p.Add(new Complex(real, -imag));
            }

            if (filterOrder % 2 == 1)
                p.Add(new Complex(-1.0, 0.0));

            return p;
        }

        public bool Coefficients(FILTER_TYPE filter, double fs,
            double freq1_cutoff, double freq2_cutoff, int filterOrder,
            ref Biquad[] coeffs, ref double overallGain
        )
        {
            // Twice the order is reserved, because the band-pass and band-stop mappings double the
            // number of roots.
            _zeros = new Complex[2 * filterOrder];
            _poles = new Complex[2 * filterOrder];

            _f1 = freq1_cutoff;
            _f2 = freq2_cutoff;
            _fs = fs;
            _wc = 0.0;
            _bw = 0.0;

            // Pre-warp the frequencies
            _f1 = fs / Math.PI * Math.Tan(Math.PI * _f1 / fs);
            // Pre-warping uses f' = fs/pi * tan(pi*f/fs). With fs = 100 and f = 7, pi*f/fs ≈
            // 0.2199 and tan ≈ 0.2235, so f' ≈ 7.115.
            _f2 = fs / Math.PI * Math.Tan(Math.PI * _f2 / fs);

            List<Complex> Pa;

            // Get the analog lowpass prototype
            Pa = PrototypeAnalogLowPass(filterOrder);

            // Poles
            var i = 0;
            foreach (var c in Pa)
            {
                _poles[i] = c;
                i++;
            }

            // The prototype has exactly filterOrder poles and no finite zeros.
            _numPoles = Pa.Count;
            _numZeros = 0;

            // Gain
            _gain = 1.0;

            // Just to make sure that F1 is less than F2
            if (_f1 > _f2)
            {
                double temp = _f2;
                _f2 = _f1;
                _f1 = temp;
            }

            // Convert prototype into to a lowpass, highpass, bandpass or bandstop
            switch (filter)
            {
                case FILTER_TYPE.kLoPass:
                    Convert2LoPass();
                    break;
                case FILTER_TYPE.kHiPass:
                    Convert2HiPass();
                    break;
                case FILTER_TYPE.kBandPass:
                    Convert2BandPass();
                    break;
                case FILTER_TYPE.kBandStop:
                    Convert2BandStop();
                    break;
                default:
                    // Returning here leaves coeffs and overallGain as they were.
                    return false;
            }

            // Poles should be already in the plane
            for (i = 0; i < _numPoles; i++)
            {
                // A pole with a positive real part is an unstable analog filter, so the design
                // stops and returns false before coeffs or overallGain change.
                if (_poles[i].Real > 0.0)
                    return false;
            }

            // get the denominator and numerator of each biquad
            _ba = new double[2 * Math.Max(_numPoles, _numZeros) + 5];

            // Pre-BLT gain
            _preBLTgain = _gain;

            // Step 1. Perform the BLT (bilinear transformation)
            if (!S2Z())
                return false;

            // Step 2. Get ZPK representation 
            // Get the zeros, poles and gain of the discrete-domain system after the BLT
            // and organize them into second-order sections
            if (!Zp2SOS())
                return false;

            // Take into account the pre-BLT gain for
            // BUTTERWORTH_FILTER_TYPE::Lo Pass and BUTTERWORTH_FILTER_TYPE::Band Pass
            if (filter == FILTER_TYPE.kLoPass || filter == FILTER_TYPE.kBandPass)
            {
                // For low-pass and band-pass, the gain becomes the pre-transform gain squared,
                // divided by the post-transform gain that Zp2SOS also stored in _ba[0].
                _ba[0] = (_preBLTgain) * (_preBLTgain / _gain);
            }

            // DO NOT take into account the pre-BLT gain for
            // BUTTERWORTH_FILTER_TYPE::Hi Pass and BUTTERWORTH_FILTER_TYPE::Band Stop
            if (filter == FILTER_TYPE.kHiPass || filter == FILTER_TYPE.kBandStop)
            {
                // For high-pass and band-stop, the post-transform gain stored by Zp2SOS is
                // inverted.
                _ba[0] = 1 / _ba[0];
            }

            overallGain = _ba[0];

            // Step 3. Prepare results for user (coefficients of the cascaded biquads + overall Gain)
            int numBiquads = (filterOrder + 1) / 2;
            // Low-pass and high-pass need one section per pole pair plus one for an odd real pole,
            // so order 5 gives (5+1)/2 = 3. The band shapes double the poles and so need
            // filterOrder sections.
            if (filter == FILTER_TYPE.kBandPass | filter == FILTER_TYPE.kBandStop)
            {
                numBiquads = filterOrder;
            }

            _numBiquads = numBiquads;

            coeffs = new Biquad[numBiquads];

            for (int n = 0; n < numBiquads; n++)
            {
                coeffs[n] = new Biquad();
                // The leading numerator and denominator coefficients are passed as 1.0, and
                // section n takes _ba[4n+1] through _ba[4n+4].
                coeffs[n].DF2TBiquad(1.0, _ba[4 * n + 1], _ba[4 * n + 2], 1.0, _ba[4 * n + 3], _ba[4 * n + 4]);
            }

            return true;
        }

        /// <summary>
        /// Maps one root in place with z = (2 + s/fs)/(2 - s/fs) and returns |2 - s/fs|, the factor
        /// S2Z uses to track gain. For s = 0, the root becomes z = 1 and the returned factor is 2.
        /// </summary>
        private double Blt(ref Complex sz)
        {
            // Define a Complex number = 2+0i
            Complex two = new Complex(2, 0);

            Complex t1 = sz / _fs;

            // Perform the actual bilinear transformation for
            // each individual pole and zero of the transfer-function.
            sz = (two + t1) / (two - t1);

            return Complex.Abs(two - t1);
        }

        // Step 1:  perform tge BLT (bilinear transformation)
        private bool S2Z()
        {
            // Domain transformation: s to z
            // Loop through all the zeros

            for (int n = 0; n < _numZeros; n++)
            {
                // Each zero multiplies and each pole divides the running gain by its factor, so
                // matched zeros and poles leave only the ratio of their factors.
                _gain *= Blt(ref _zeros[n]);
            }

            // Loop through all the poles
            for (int n = 0; n < _numPoles; n++)
            {
                _gain /= Blt(ref _poles[n]);
            }

            return true;
        }

        // Step 2. Get ZPK representation
        private bool Zp2SOS()
        {
            var maxZP = Math.Max(_numZeros, _numPoles);

            // Two vectors to store the complex zeros and complex poles
            Complex[] complexZeros = new Complex[maxZP];
            Complex[] complexPoles = new Complex[maxZP];

            int k = 0;
            for (; k < _numZeros; k++)
            {
                complexZeros[k] = _zeros[k];
            }

            // Zeros beyond _numZeros are set to -1, where the bilinear transform sends zeros at
            // infinity, so every pole gets a partner zero.
            for (; k < maxZP; k++)
            {
                complexZeros[k] = new Complex(-1.0, 0.0);
            }

            for (k = 0; k < _numPoles; k++)
            {
                complexPoles[k] = _poles[k];
            }

            // BA gain (real pole pairs)
            _ba[0] = _gain;

            int l = 0;
            k = 0;
            // Consecutive entries are paired. For a conjugate pair r, r*, the section terms are
            // -2·Re(r) and |r|², both real. Keeping only real parts is exact when each pair is
            // conjugate or both entries are real.
            while (k + 1 < maxZP)
            {
                _ba[4 * l + 1] = -(complexZeros[k] + complexZeros[k + 1]).Real;
                _ba[4 * l + 2] = (complexZeros[k] * complexZeros[k + 1]).Real;
                _ba[4 * l + 3] = -(complexPoles[k] + complexPoles[k + 1]).Real;
                _ba[4 * l + 4] = (complexPoles[k] * complexPoles[k + 1]).Real;

                k += 2;
                l++;
            }

            // An odd root count leaves one real root, which is stored as a first-order section
            // with both second-order terms set to zero.
            if (maxZP % 2 == 1)
            {
                _ba[4 * l + 1] = -complexZeros[maxZP - 1].Real;
                _ba[4 * l + 2] = _ba[4 * l + 4] = 0.0;
                _ba[4 * l + 3] = -complexPoles[maxZP - 1].Real;
                l++;
            }

            return true;
        }

        // PBone:    low-pass prototype converted to a
        // PBtwo:    low-pass with the desired cutoff frequency F2
        private void Convert2LoPass()
        {
            // Scales each prototype pole by the pre-warped cutoff and the gain by wc^numPoles,
            // which keeps the prototype's zero-frequency gain. For order 2 and wc ≈ 7.115, the
            // gain grows by about 50.6.
            _wc = _f2;

            // Update the gain & Set zeros & poles
            _gain *= Math.Pow(_wc, _numPoles);

            _numZeros = 0;

            for (int n = 0; (n) < (_numPoles); n++)
            {
                _poles[n] = _wc * _poles[n];
            }
        }

        // Frequency inversion:
        // PBone:    analog lowpass with cutoff Wo
        // PBtwo:    high-pass with cutoff Fo
        // Note____ Number of poles must be equal to number of zeros
        private void Convert2HiPass()
        {
            // Starts with no zeros, so productZ stays 1 and the gain is divided by the real part
            // of the product of the negated poles. Each nonzero pole p becomes wc/p. As many zeros
            // as poles are placed at s = 0, which blocks zero frequency.
            _wc = _f2;

            // Invert the frequency
            Complex productZ = new Complex(1.0, 0.0);

            for (int n = 0; n < _numZeros; n++)
            {
                productZ *= -_zeros[n];
            }

            // Compute the system standardization factor
            Complex productP = new Complex(1.0, 0.0);
            for (int n = 0; n < _numPoles; n++)
            {
                productP *= -_poles[n];
            }

            _gain *= productZ.Real / productP.Real;

            for (int n = 0; n < _numPoles; n++)
            {
                if (Complex.Abs(_poles[n]) != 0.0)
                    _poles[n] = new Complex(_wc, 0) / _poles[n];
            }

            _numZeros = _numPoles;

            for (int n = 0; n < _numZeros; n++)
            {
                _zeros[n] = new Complex(0.0, 0.0);
            }
        }

        // Frequency/center/geometric of the band.
        // PBone:    Analog lowpass with cutoff frequency Wo = 1 rad/s.
        // PBtwo:    Band_pass with cutoff frequencies at fh,fl and, center (band) frequency Wo.
        private void Convert2BandPass()
        {
            // The band edges give the bandwidth and the geometric-mean centre: f1 = 4 and f2 = 9
            // give bw = 5 and wc = 6.
            _bw = _f2 - _f1;
            _wc = Math.Sqrt(_f1 * _f2);

            // Update the gain
            _gain *= Math.Pow(2.0 * _bw / _fs, (double)(_numPoles - _numZeros));

            List<Complex> p = new List<Complex>(12);

            for (int n = 0; n < _numPoles; n++)
            {
                if (Complex.Abs(_poles[n]) != 0.0)
                {
                    // Each nonzero prototype pole yields two poles, the roots pi(bw·p ± sqrt(bw²p²
                    // - 4wc²)), so the pole count doubles.
                    var x01 = Math.PI * _poles[n] * (Complex)_bw;
                    var x02 = Math.PI * Complex.Sqrt((Complex)(_bw * _bw) * (_poles[n] * _poles[n]) - (Complex)(4 * _wc * _wc));

                    p.Add(x01 + x02);
                    p.Add(x01 - x02);
                }
            }

            // Sorting by real part and then by imaginary part places a conjugate pair, which
            // shares its real part, in adjacent slots for Zp2SOS to pair.
            p.Sort((a, b) => a.Real != b.Real ? a.Real.CompareTo(b.Real) : a.Imaginary.CompareTo(b.Imaginary));

            // Set zeros & poles
            _numZeros = _numPoles;

            // One zero at s = 1 is set per prototype pole, counted before doubling. Zp2SOS fills
            // the remaining zero slots with -1 after the transform.
            for (int n = 0; n < _numZeros; n++)
            {
                _zeros[n] = new Complex(1.0, 0.0);
            }

            var i = 0;
            foreach (var c in p)
            {
                _poles[i] = c;
                i++;
            }

            _numPoles = p.Count;
        }

        // PBone:    Analog low-pass zeros/poles with cutoff frequency Wo = 1 rad/s.
        // PBtwo:    Band_stop with cutoff frequencies at fh,fl and, center frequency Wo.
        private void Convert2BandStop()
        {
            // Uses the same edge arithmetic as Convert2BandPass and the same gain factor as
            // Convert2HiPass.
            _bw = _f2 - _f1;
            _wc = Math.Sqrt(_f1 * _f2);

            // Compute the system standarization factor
            Complex productZ = new Complex(1.0, 0.0);

            for (int n = 0; n < _numZeros; n++)
            {
                productZ *= -_zeros[n];
            }

            Complex productP = new Complex(1.0, 0.0);

            for (int n = 0; n < _numPoles; n++)
            {
                productP *= -_poles[n];
            }

            _gain *= productZ.Real / productP.Real;

            // Compute zeros & Poles

            _numZeros = _numPoles;

            // Every prototype pole contributes the zero pair ±i·wc, so the zero count becomes
            // twice the prototype pole count.
            List<Complex> tempZeros = new List<Complex>(12);

            for (int n = 0; n < _numZeros; n++)
            {
                tempZeros.Add(new Complex(0.0, _wc));
                tempZeros.Add(new Complex(0.0, -_wc));
            }

            List<Complex> tempPoles = new List<Complex>(12);

            // Poles come from one root formula in two passes: first the + root of every prototype
            // pole, then the − root. Zp2SOS pairs them in that stored order.
            for (int n = 0; n < _numPoles; n++)
            {
                if (Complex.Abs(_poles[n]) != 0.0)
                {
                    var x01 = (Complex)(0.5 * _bw) / _poles[n];
                    var x02 = (Complex)(0.5f) * Complex.Sqrt((Complex)(_bw * _bw) / (_poles[n] * _poles[n]) - (Complex)(4.0 * _wc * _wc));

                    tempPoles.Add(x01 + x02);
                }
            }

            for (int n = 0; n < _numPoles; n++)
            {
                if (Complex.Abs(_poles[n]) != 0.0)
                {
                    var x01 = (Complex)(0.5 * _bw) / _poles[n];
                    var x02 = (Complex)(0.5f) * Complex.Sqrt((Complex)(_bw * _bw) / (_poles[n] * _poles[n]) - (Complex)(4.0 * _wc * _wc));

                    tempPoles.Add(x01 - x02);
                }
            }

            int i = 0;
            foreach (var c in tempZeros)
            {
                _zeros[i] = c;
                i++;
            }

            _numZeros = tempZeros.Count;

            i = 0;
            foreach (var c in tempPoles)
            {
                _poles[i] = c;
                i++;
            }

            _numPoles = tempPoles.Count;
        }

        /// <summary>
        /// Logs each section's coefficients and the design values, or logs an error if no design
        /// has run. The logged frequencies are the pre-warped, ascending values left by
        /// Coefficients.
        /// </summary>
        private void Dump()
        {
            if (_numBiquads == 0)
            {
                _logger.Error("No filter defined!");
                return;
            }

            int j = 0;
            _logger.Information("Filter coefficients:");
            for (int i = 0; i < _numBiquads; i++)
            {
                j++;
                _logger.Information($"    Biquad filter {j}:");
                _logger.Information($"        b0 = {_coeffs[i].b0}");
                _logger.Information($"        b1 = {_coeffs[i].b1}");
                _logger.Information($"        b2 = {_coeffs[i].b2}");
                _logger.Information($"        a1 = {_coeffs[i].a1}");
                _logger.Information($"        a2 = {_coeffs[i].a2}");
            }

            _logger.Information($"    Frequency f1 = {_f1}");
            _logger.Information($"    Frequency f2 = {_f2}");
            _logger.Information($"    Central frequency Wc = {_wc}");
            _logger.Information($"    Bandwidth Bw = {_bw}");
            _logger.Information($"    Sampling frequency = {_fs}");
            _logger.Information($"    Gain = {_overallGain}");
        }

        /// <summary>
        /// Designs a band-pass from 4900 to 5100 at a sampling rate of 90000, filters a constant
        /// 1.0 signal in place and logs the first and last 100 output samples.
        /// </summary>
        private void Test(int order)
        {
            var sample = new double[900];

            var stat = BandPass(90000, 4900, 5100, order);
            Dump();
            _logger.Information($"    BandPass generation {stat}");

            _logger.Information("Testing BandPass filter for a constant signal equals to 1.0f!");
            for (int i = 0; i < 900; i++)
            {
                sample[i] = 1f;
            }

            _filtProc.ProcessBiquad(sample, sample, 1, 900, _coeffs);

            _logger.Information("    First 100 samples:\r\n        [");
            for (int i = 0; i < 100; i++)
            {
                if ((i > 0) && (i % 10) == 0)
                {
                    _logger.Information($"{sample[i]}");
                }
                else
                {
                    _logger.Information($"{sample[i]}");
                }
            }

            _logger.Information("]\r\n    Last 100 samples:\r\n        ");
            for (int i = 900 - 100; i < 900; i++)
            {
                if (i > 900 - 100 && i % 10 == 0)
                {
                    _logger.Information($"{sample[i]}");
                }
                else
                {
                    _logger.Information($"{sample[i]}");
                }
            }

            _logger.Information("]\r\n");
        }
    }
}
