/*
 * Scores whether recent IMU samples most resemble reference curves whose keys contain "lock". Each
 * call smooths acceleration and gyro with five-sample moving averages and keeps the last ten
 * smoothed samples. Once ten are held, it builds a 20-value curve of gyro X followed by
 * acceleration Y. CurveComparer.FindMostSimilarCurve matches that curve against labeled reference
 * curves. State carries over between calls, so samples must arrive in time order through one
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using System.Text;
using Entities.Components.Locomotion;
using EntityMathematics.Extensions;
using static Entities.Components.Locomotion.ToeContactDetector;

public class GaitPhaseDetector
{
    /// <summary>
    /// Holds at most WindowSize filtered samples, oldest first.
    /// </summary>
    private readonly Queue<SensorSample> sampleWindow = new();
    private const int WindowSize = 10;

    private readonly MovingAverageFilter accelFilter = new(5);
    private readonly MovingAverageFilter gyroFilter = new(5);
    private readonly PeakDetector peakDetector = new(size: 3);

    public int GetWindowSize() => WindowSize;
    /// <summary>
    /// Returns 0 during the first nine calls while the window fills. After that the closest curve
    /// always scores 1, so the result is 1 when that curve's key contains "lock" and 0 otherwise.
    /// </summary>
    public float DetectGaitPhase(SensorSample rawSample)
    {
        var filteredAccel = accelFilter.Filter(rawSample.Accel);
        var filteredGyro = gyroFilter.Filter(rawSample.Gyro);

        var filtered = new SensorSample { Accel = filteredAccel, Gyro = filteredGyro };

        // Dequeuing before enqueuing keeps the count at WindowSize once it is first reached.
        if (sampleWindow.Count >= WindowSize)
            sampleWindow.Dequeue();
        sampleWindow.Enqueue(filtered);

        if (sampleWindow.Count < WindowSize)
            return 0f;

        var list = sampleWindow.ToList();

        // The first half takes Gyro.X and the second half takes Accel.Y; the reference curves are
        // laid out in that same order.
        var gyroX = list.Select(s => s.Gyro.X).ToArray();
        var accelY = list.Select(s => s.Accel.Y).ToArray();
        // Formats an array as text shaped like one database entry: a quoted name, then each value
        // with up to three decimals in invariant culture followed by "f, ".
        string floatArray(float[] arr)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("{ ").Append("\"name\"").Append(" , new float[20] {");
            for (int i = 0; i < arr.Length; i++)
            {
                builder.Append(arr[i].ToString("#.###", System.Globalization.CultureInfo.InvariantCulture)).Append("f, ");
            }
            builder.Append("}},");
            return builder.ToString();
        }

        // The length 20 must equal twice WindowSize and the length of every reference curve, since
        // reference curves of any other length are skipped during matching.
        var concatCurve = new float[20];
        Array.Copy(gyroX, 0, concatCurve, 0, WindowSize);
        Array.Copy(accelY, 0, concatCurve, WindowSize, WindowSize);


        floatArray(concatCurve);
        // Values are compared raw, because FindMostSimilarCurve turns normalization off, so level
        // and amplitude both count; a window that stays near zero lands on "flat". The dictionary
        // is rebuilt on every call.
        Dictionary<string, float[]> database = new Dictionary<string, float[]>
        {
            // 📈 Real locking motions (10 time steps each)

            { "lock_start_1", new float[] { -1.086f, 0.120f, 1.752f, 2.841f, 3.730f, 5.435f, 6.397f, 6.306f, 5.825f, 4.924f, 1.059f, 1.631f, 2.277f, 2.427f, 2.198f, 2.266f, 2.144f, 1.583f, 1.054f, 0.853f } },
            { "lock_start_2", new float[] { -0.891f, -0.329f, 0.532f, 0.844f, 1.177f, 2.071f, 2.635f, 2.886f, 3.197f, 3.341f, 1.548f, 2.034f, 2.345f, 2.259f, 1.979f, 1.756f, 1.377f, 1.008f, 0.826f, 0.814f } },
            { "lock_start_3", new float[] { -2.434f, -1.662f, -1.031f, -0.209f, 0.189f, 1.177f, 2.071f, 2.635f, 2.886f, 3.197f, 1.075f, 1.312f, 1.714f, 2.028f, 2.022f, 1.979f, 1.756f, 1.377f, 1.008f, 0.826f } },
            { "lock_start_4", new float[] { -1.318f, -1.602f, -1.879f, -1.632f, -1.259f, -0.545f, 0.189f, 1.177f, 2.071f, 2.635f, 0.856f, 0.895f, 0.955f, 1.103f, 1.387f, 1.809f, 2.022f, 1.979f, 1.756f, 1.377f } },
            // 🎭 Fake motions (10 time steps each)
            { "fake_1", new float[] { 6.333f, 6.650f, 6.959f, 7.284f, 7.639f, 8.372f, 9.199f, 10.183f, 11.157f, 12.048f, -1.412f, -1.659f, -1.841f, -1.958f, -2.018f, -2.145f, -2.087f, -1.803f, -1.356f, -0.748f } },
            { "fake_2", new float[] { 0.087f, 0.671f, 1.229f, 1.743f, 2.279f, 3.355f, 4.371f, 5.295f, 6.154f, 6.921f, 2.464f, 2.233f, 1.953f, 1.618f, 1.266f, 0.614f, -0.068f, -0.728f, -1.292f, -1.726f } },
            { "fake_3", new float[] { 10.975f, 10.089f, 9.095f, 8.141f, 7.221f, 5.318f, 3.332f, 1.383f, -0.560f, -2.475f, 5.563f, 5.931f, 6.240f, 6.493f, 6.652f, 6.897f, 6.849f, 6.566f, 6.091f, 5.502f } },
            { "fake_4", new float[] { -1.101f, -1.008f, -0.643f, -0.169f, 0.334f, 1.211f, 2.279f, 3.355f, 4.371f, 5.295f, 3.897f, 3.496f, 3.152f, 2.864f, 2.570f, 1.913f, 1.266f, 0.614f, -0.068f, -0.728f } },
            { "fake_5", new float[] { -1.934f, -1.688f, -1.510f, -1.408f, -1.310f, -0.905f, -0.366f, 0.334f, 1.211f, 2.279f, 4.499f, 4.642f, 4.602f, 4.426f, 4.160f, 3.753f, 3.196f, 2.570f, 1.913f, 1.266f } },
            { "fake_6", new float[] { 2.420f, 2.366f, 2.376f, 2.416f, 2.444f, 2.436f, 2.373f, 2.242f, 2.047f, 1.814f, 1.070f, 1.154f, 1.260f, 1.365f, 1.441f, 1.562f, 1.612f, 1.597f, 1.527f, 1.429f } },
            { "fake_7", new float[] { -2.185f, -1.705f, -1.271f, -0.901f, -0.586f, 0.063f, 0.602f, 1.059f, 1.441f, 1.732f, 0.537f, 0.520f, 0.503f, 0.480f, 0.462f, 0.443f, 0.456f, 0.503f, 0.569f, 0.632f } },
            // ✅ Real passing and releasing motions (10 time steps each)
            { "passing_1", new float[] { 6.332f, 6.541f, 6.797f, 6.967f, 7.081f, 7.345f, 7.524f, 7.555f, 7.461f, 7.185f, 0.531f, 0.773f, 1.064f, 1.386f, 1.724f, 2.374f, 3.067f, 3.788f, 4.533f, 5.277f } },
            { "release_1", new float[] { -2.512f, -2.315f, -2.180f, -1.981f, -1.555f, -0.773f, 0.178f, 1.269f, 2.418f, 3.358f, 2.628f, 2.538f, 2.474f, 2.266f, 1.935f, 1.342f, 0.719f, 0.168f, -0.178f, -0.293f } },
            { "release_2", new float[] { -6.109f, -6.268f, -6.246f, -5.285f, -4.730f, -3.932f, -3.029f, -2.065f, -1.555f, -0.773f, 0.534f, 0.645f, 0.815f, 1.164f, 1.456f, 1.839f, 2.157f, 2.255f, 1.935f, 1.342f } },

            { "flat", new float[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f } }
        };
        var bestMatch = CurveComparer.FindMostSimilarCurve(concatCurve, database, out var score);
        // Contains matches any key with "lock" in it, which here means the four lock_start
        // entries.
        if (bestMatch != null && bestMatch.Contains("lock"))
        {        
            return score;
        }
        return 0f;
    }
    public class SensorSample
    {
        public Vector3 Accel;
        public Vector3 Gyro;
    }

    /// <summary>
    /// Averages each axis over the last size inputs, or fewer while filling; with size 5, X inputs
    /// 1, 2, 3 give 2. A size of 0 makes the first call dequeue from an empty queue, which throws
    /// InvalidOperationException.
    /// </summary>
    public class MovingAverageFilter
    {
        private readonly Queue<Vector3> window = new();
        private readonly int size;

        public MovingAverageFilter(int windowSize) => size = windowSize;

        public Vector3 Filter(Vector3 input)
        {
            if (window.Count >= size) window.Dequeue();
            window.Enqueue(input);

            float x = window.Average(v => v.X);
            float y = window.Average(v => v.Y);
            float z = window.Average(v => v.Z);

            return new Vector3(x, y, z);
        }
    }
    /// <summary>
    /// IsPeak tests for a strict local maximum: the value must exceed both neighbours. The first
    /// and last indices and flat tops such as [1,3,3] at index 1 return false, while [1,3,2] at
    /// index 1 returns true.
    /// </summary>
    public class PeakDetector
    {
        private readonly int windowSize;

        public PeakDetector(int size = 3) => windowSize = size;

        public bool IsPeak(List<float> values, int index)
        {
            if (index < 1 || index >= values.Count - 1)
                return false;

            return values[index] > values[index - 1] &&
                   values[index] > values[index + 1];
        }
    }
}
