/*
 * Converts between degree Euler angles and quaternions, interpolates beyond the endpoints, blends
 * weighted quaternions and smooths a sequence. ApplyGaussianSmoothing takes a normalized kernel
 * from GenerateGaussianKernel, gathers each sample's edge-clamped neighbours and passes them with
 * those weights to WeightedSlerp, which folds them by repeated library Slerp.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace Jalvorix.MotionEngine.Mathf;

public static class QuaternionExtensions
{
    private const float RAD_TO_DEG = 180 / MathF.PI;
    private const float DEG_TO_RAD = MathF.PI / 180;
    
    public static Quaternion ToQuaternionZXY(this Vector3 value)
    {
        return ToQuaternionZXY(value.X, value.Y, value.Z);
    }
        
    /// <summary>
    /// Takes degrees, halves each angle and mixes the half-angle sines and cosines. For (0, 0, 90),
    /// cosZ = sinZ = 0.7071 while the other cosines are 1 and sines 0, giving W = Z = 0.7071.
    /// </summary>
    public static Quaternion ToQuaternionZXY(float x, float y, float z)
    {
        var rx = x * DEG_TO_RAD;
        var ry = y * DEG_TO_RAD;
        var rz = z * DEG_TO_RAD;
        
        var halfX  = rx * 0.5f;
        var cosX = MathF.Cos(halfX);
        var sinX = MathF.Sin(halfX);
        
        var halfY  = ry * 0.5f;
        var cosY = MathF.Cos(halfY);
        var sinY = MathF.Sin(halfY);
        
        var halfZ = rz * 0.5f;
        var cosZ = MathF.Cos(halfZ);
        var sinZ  = MathF.Sin(halfZ);
        
        var quat = new Quaternion();
        quat.W = cosX * cosY * cosZ + sinX * sinY * sinZ;
        quat.X = sinX * cosY * cosZ + cosX * sinY * sinZ;
        quat.Y = cosX * sinY * cosZ - sinX * cosY * sinZ;
        quat.Z = cosX * cosY * sinZ - sinX * sinY * cosZ;
        
        return quat;
    }
    
    public static Vector3 ToEuler(this Quaternion q)
    {
        var euler = new Vector3();

        var sqw = q.W * q.W;
        var sqx = q.X * q.X;
        var sqy = q.Y * q.Y;
        var sqz = q.Z * q.Z;
        var unit = sqx + sqy + sqz + sqw; // if normalised is one, otherwise is correction factor
        // Comparing against 0.4995 of the squared norm catches X within about 2.6° of ±90° even
        // for unnormalized input; there Y and Z cannot be separated, so Z is set to 0 and the turn
        // goes into Y.
        var singularityTest = q.X * q.W - q.Y * q.Z;

        if (singularityTest > 0.4995f * unit)
        {
            euler.X = (MathF.PI / 2);
            euler.Y = 2 * MathF.Atan2(q.Y, q.X);
            euler.Z = 0;
        }
        else if (singularityTest < -0.4995f * unit)
        {
            euler.X = -(MathF.PI / 2);
            euler.Y = -2 * MathF.Atan2(q.Y, q.X);
            euler.Z = 0;
        }
        else
        {
            // For (0, 0, 0.7071, 0.7071), X and Y come out 0 and Z is atan2(1, 0), giving (0, 0,
            // 90) after scaling.
            euler.X = MathF.Asin(2 * (q.W * q.X - q.Y * q.Z));
            euler.Y = MathF.Atan2(2 * q.W * q.Y + 2 * q.Z * q.X, 1 - 2 * (q.X * q.X + q.Y * q.Y));
            euler.Z = MathF.Atan2(2 * q.W * q.Z + 2 * q.X * q.Y, 1 - 2 * (q.Z * q.Z + q.X * q.X));
        }

        euler *= RAD_TO_DEG;

        // C# % keeps the dividend's sign, so each angle stays in (-360, 360); in the singular
        // branches 2 * Atan2 can reach 360, which becomes 0.
        euler.X %= 360;
        euler.Y %= 360;
        euler.Z %= 360;
        
        return euler;
    }
    
    public static Quaternion SlerpUnclamped(Quaternion q0, Quaternion  q1, float t)
    {
        // Composes the halfway rotation with itself relative to q0, recursing until t/2 is at most
        // 1; with q0 the identity and t = 2 this gives q1 * q1, twice q1's turn.
        if (t > 1.0)
        {
            var halfway = SlerpUnclamped(q0, q1, t / 2f);
            return (halfway * Quaternion.Inverse(q0) * halfway);
        }

        if (t < 0.0)
        {
            // Swapping the ends maps negative t onto the branch above: t = -1 becomes 2 from q1
            // toward q0, one step past q0.
            return SlerpUnclamped(q1, q0, 1 - t);
        }

        return Quaternion.Slerp(q0, q1, t);
    }
    
    public static Quaternion WeightedSlerp(ReadOnlySpan<Quaternion> quaternions, ReadOnlySpan<float> weights)
    {
        if (quaternions.Length != weights.Length)
            throw new ArgumentException("Quaternions and weights must have same length");
            
        if (quaternions.Length == 0)
            return Quaternion.Identity;
            
        var result = quaternions[0];
        // A single quaternion is returned as given, without the normalization applied at the end.
        if (quaternions.Length == 1)
            return result;
            
        var totalWeight = weights[0];
        
        for (int i = 1; i < quaternions.Length; i++)
        {
            // Each step moves toward the new quaternion by its share of the weight seen so far, a
            // running weighted mean; weights 1, 1, 1 give steps of 1/2 then 1/3.
            var w = weights[i] / (totalWeight + weights[i]);
            result = Quaternion.Slerp(result, quaternions[i], w);
            totalWeight += weights[i];
        }
        
        return Quaternion.Normalize(result);
    }
    
    /// <summary>
    /// Generates a Gaussian kernel for smoothing
    /// </summary>
    private static float[] GenerateGaussianKernel(int windowSize, float sigma)
    {
        var kernel = new List<float>(windowSize);
        // With windowSize 5 and sigma 5/6 the normalized weights are about 0.027, 0.233, 0.479,
        // 0.233, 0.027.
        var center = MathF.Floor(windowSize / 2f);
        var sum = 0f;
        var inverseTwoSigmaSquared = 1f / (2 * sigma * sigma);
        
        for (int i = 0; i < windowSize; i++)
        {
            var weight = MathF.Exp(-((i - center) * (i - center)) * inverseTwoSigmaSquared);
            kernel.Add(weight);
            sum += weight;
        }
        
        // Normalize kernel
        for (int i = 0; i < windowSize; i++)
        {
            kernel[i] /= sum;
        }
        
        return kernel.ToArray();
    }
    
    /// <summary>
    /// Applies Gaussian smoothing to a series of quaternions using spherical interpolation
    /// </summary>
    /// <param name="quaternions">Span of quaternions to smooth</param>
    /// <param name="windowSize">Size of the smoothing window (must be odd)</param>
    /// <param name="sigma">Standard deviation of the Gaussian kernel. If 0, it's calculated based on window size</param>
    /// <returns>Smoothed quaternions</returns>
    public static List<Quaternion> ApplyGaussianSmoothing(ReadOnlySpan<Quaternion> quaternions, int windowSize = 5, float sigma = 0f)
    {
        if (windowSize % 2 == 0)
            throw new ArgumentException($"Window size must be odd, was {windowSize}");
            
        if (sigma <= 0) 
            sigma = windowSize / 6f; // 3-sigma rule default
            
        var kernel = GenerateGaussianKernel(windowSize, sigma);
        var halfWindow = (int)Math.Floor(windowSize / 2f);
        var result = new List<Quaternion>();
        
        for (int i = 0; i < quaternions.Length; i++)
        {
            var windowQuaternions = new List<Quaternion>();
            var windowWeights = new List<float>();
            
            for (int j = -halfWindow; j <= halfWindow; j++)
            {
                var idx = i + j;
                // Clamp index to valid range
                var clampedIdx = Math.Max(0, Math.Min(quaternions.Length - 1, idx));
                // Clamped indices repeat the first or last quaternion at the edges, so every
                // sample gets a full window and the output has as many entries as the input; empty
                // input gives an empty list.
                windowQuaternions.Add(quaternions[clampedIdx]);
                windowWeights.Add(kernel[j + halfWindow]);
            }
            
            // CollectionsMarshal.AsSpan views the lists' storage without copying, and the lists
            // are not changed while the spans are in use. Neighbours go left to right, so the
            // leftmost seeds the blend; window size 1 returns each quaternion unchanged.
            var smoothed = WeightedSlerp(CollectionsMarshal.AsSpan(windowQuaternions), CollectionsMarshal.AsSpan(windowWeights));
            result.Add(smoothed);
        }
        
        return result;
    }

    /// <summary>
    /// Checks if two quaternions are approximately equal within a given tolerance
    /// </summary>
    /// <param name="a">First quaternion</param>
    /// <param name="b">Second quaternion</param>
    /// <param name="tolerance">The maximum allowed difference between quaternion components</param>
    /// <returns>True if quaternions are equal within tolerance, false otherwise</returns>
    public static bool EqualToWithinTolerance(this Quaternion a, Quaternion b, float tolerance=1e-5f)
    {
        // Compares raw components, so q and -q, the same rotation, count as unequal; the test is
        // strict, so a tolerance of 0 never matches.
        var diff = a - b;
        return Math.Abs(diff.X) < tolerance && 
               Math.Abs(diff.Y) < tolerance && 
               Math.Abs(diff.Z) < tolerance && 
               Math.Abs(diff.W) < tolerance;
    }
}
