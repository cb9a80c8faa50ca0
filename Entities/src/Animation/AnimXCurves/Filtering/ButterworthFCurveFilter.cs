/*
 * Smooths animation curves with a second-order low-pass Butterworth filter that runs forward and
 * then backward. Each curve is resampled at samplingFrequency into a copy. The copy's key buffer
 * is reinterpreted as floats and filtered in place, and the result is then copied back into the
 * original curve. The exposed fields set the resampling rate and the cutoff.
 */
using EntityTypes.ExposedDetails.Attributes;
using System;
using System.Runtime.InteropServices;

namespace Entities.Animation.AnimXCurves.Filtering
{
    public class ButterworthFCurveFilter : IFCurveFilter
    {
        [ExposedProperty("Order")]
        public int order = 4;
        [ExposedProperty("Sampling Frequency")]
        public double samplingFrequency = 100;
        [ExposedProperty("Frequency Cutoff")]
        public double frequencyCutoff1 = 7;
        [ExposedProperty("Frequency Cutoff 2")]
        public double frequencyCutoff2 = 0.01;

        /// <summary>
        /// Together with GetMaxChannelsCount, reports that the filter accepts between 1 and 100
        /// curves.
        /// </summary>
        public int GetMinChannelsCount()
        {
            return 1;
        }

        public int GetMaxChannelsCount()
        {
            return 100;
        }

        public bool Filter(IAnimationCurve[] curves)
        {
            for (var j = 0; j < curves.Length; ++j)
            {
                // Stops at the first curve that cannot be filtered and returns false; curves
                // before it have already been changed.
                if (!Filter(curves[j])) return false;
            }

            return true;
        }

        public bool Filter(IAnimationCurve curve)
        {
            // Filtering works on a resampled copy, so the original curve changes only when the
            // copy was filtered.
            var ogvalue = FCurveFactory.CreateReSampledCopy(curve, CurveKeyType.SAMPLED, (float)samplingFrequency);
            if (ogvalue is FloatCurve fc)
            {
                // assumption float curves are for time, linear, and value
                // implementation 20230811: should have all similar key sizes
                if (fc.GetKeySize() == 4)
                {
                    // The whole key buffer is treated as one float sequence, so every float in it
                    // goes through the same filter pass, whichever key field it belongs to.
                    Butterworth(MemoryMarshal.Cast<byte, float>((Span<byte>)fc.keys), (float)samplingFrequency, (float)frequencyCutoff1);

                    curve.AssignFrom(ogvalue);
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Second-order low pass Butterworth filter, run forward and backward
        /// </summary>
        private static double[] Butterworth(double[] indata, double samplingRate, double CutOff)
        {
            if (indata == null) return null;

            // The array is filtered and returned in place, because outdata and indata are the same
            // array.
            if (CutOff == 0 || samplingRate <= 0 || indata.Length < 2) return indata;

            // nPoles is the last index. Two copies of the first sample go before the data and two
            // of the last go after it, so the recursion starts and ends from the signal's own
            // level rather than from zero.
            int nPoles = indata.Length - 1;
            double[] data = new double[nPoles + 4];
            double[] outdata = indata;


            for (var i = 0; i < nPoles; ++i)
            {
                data[2 + i] = indata[i];
            }
            data[1] = data[0] = indata[0];            //Extrapolate the data
            data[nPoles + 3] = data[nPoles + 2] = indata[nPoles];  //Extrapolate the data
            

            double tan, k1, k2, a0, a1, a2, k3, b1, b2;
            double[] temp;
            double[] temp1;

            int i1;
            // This is a bilinear second-order low-pass. With samplingRate 100 and CutOff 7, tan ≈
            // 0.2235, a0 ≈ 0.0366, a1 ≈ 0.0731, b1 ≈ 1.391 and b2 ≈ -0.537. Then a0+a1+a2 ≈ 0.146
            // equals 1-b1-b2, so a constant passes with gain 1. b1 and b2 are added in the
            // recursion.
            tan = Math.Tan(CutOff * Math.PI / samplingRate);
            k1 = 1.414213562 * tan;    //sqrt(2) * tan
            k2 = tan * tan;

            a0 = k2 / (1 + k1 + k2);
            a1 = 2.0 * a0;
            a2 = a0;
            k3 = a1 / k2;
            b1 = -2.0 * a0 + k3;
            b2 = 1.0 - 2.0 * a0 - k3;
            temp = new double[nPoles + 4];   //for temporary storage
            temp[1] = temp[0] = indata[0];
            // The forward pass covers data slots 2 to nPoles+1, and the padded slots seed the
            // first two outputs.
            for (i1 = 2; i1 < nPoles + 2; i1++)     //-Loop over all of the data-
            {
                temp[i1] = a0 * data[i1] + a1 * data[i1 - 1] + a2 * data[i1 - 2] + b1 * temp[i1 - 1] + b2 * temp[i1 - 2];
            }
            temp[nPoles + 3] = temp[nPoles + 2] = temp[nPoles + 1]; //extrapolate the data again

            temp1 = new double[nPoles + 2]; //for temporary storage
            //Reverse filter the data by reversing all of the arrays
            temp1[nPoles] = temp[nPoles + 2];
            temp1[nPoles + 1] = temp[nPoles + 3];
            // In the backward pass, -i1 runs from nPoles-1 down to 0 and reads the forward result
            // two slots ahead, so each output lines up with its input sample. Running the filter
            // in both directions cancels its phase delay.
            for (i1 = -nPoles + 1; i1 <= 0; i1++)
            {
                temp1[-i1] = a0 * temp[-i1 + 2] + a1 * temp[-i1 + 3] + a2 * temp[-i1 + 4] + b1 * temp1[-i1 + 1] + b2 * temp1[-i1 + 2];
            }

            // Only indices 0 to nPoles-1 are written, so the last sample keeps its input value.
            for (i1 = 0; i1 < nPoles; ++i1)
            {
                outdata[i1] = temp1[i1];
            }
            return outdata;
        }

        /// <summary>
        /// Uses the same algorithm as the array overload but writes floats back into the span,
        /// which changes the memory the caller passed in. This overload rejects only a zero rate,
        /// not a negative one.
        /// </summary>
        private static Span<float> Butterworth(Span<float> indata, float samplingRate, float CutOff)
        {
            if (indata == null) return null;

            if (CutOff == 0 || samplingRate == 0 || indata.Length < 2) return indata;

            int nPoles = indata.Length - 1;
            double[] data = new double[nPoles + 4];
            Span<float> outdata = indata;


            for (var i = 0; i < nPoles; ++i)
            {
                data[2 + i] = indata[i];
            }
            data[1] = data[0] = indata[0];            //Extrapolate the data
            data[nPoles + 3] = data[nPoles + 2] = indata[nPoles];  //Extrapolate the data

            double tan, k1, k2, a0, a1, a2, k3, b1, b2;
            double[] temp;
            double[] temp1;

            int i1;
            tan = Math.Tan(CutOff * Math.PI / samplingRate);
            k1 = 1.414213562 * tan;    //sqrt(2) * tan
            k2 = tan * tan;

            a0 = k2 / (1 + k1 + k2);
            a1 = 2.0 * a0;
            a2 = a0;
            k3 = a1 / k2;
            b1 = -2.0 * a0 + k3;
            b2 = 1.0 - 2.0 * a0 - k3;
            temp = new double[nPoles + 4];   //for temporary storage
            temp[1] = temp[0] = indata[0];
            for (i1 = 2; i1 < nPoles + 2; i1++)     //-Loop over all of the data-
            {
                temp[i1] = a0 * data[i1] + a1 * data[i1 - 1] + a2 * data[i1 - 2] + b1 * temp[i1 - 1] + b2 * temp[i1 - 2];
            }
            temp[nPoles + 3] = temp[nPoles + 2] = temp[nPoles + 1]; //extrapolate the data again

            temp1 = new double[nPoles + 2]; //for temporary storage
            //Reverse filter the data by reversing all of the arrays
            temp1[nPoles] = temp[nPoles + 2];
            temp1[nPoles + 1] = temp[nPoles + 3];
            for (i1 = -nPoles + 1; i1 <= 0; i1++)
            {
                temp1[-i1] = a0 * temp[-i1 + 2] + a1 * temp[-i1 + 3] + a2 * temp[-i1 + 4] + b1 * temp1[-i1 + 1] + b2 * temp1[-i1 + 2];
            }

            for (i1 = 0; i1 < nPoles; ++i1)
            {
                outdata[i1] = (float)temp1[i1];
            }
            return outdata;
        }
    }
}
