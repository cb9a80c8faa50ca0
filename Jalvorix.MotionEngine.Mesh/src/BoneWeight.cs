/*
 * Pairs bone weights with bone indices and compares two values by array contents rather than by
 * array reference.
 */
using System.Collections;
using System.Numerics;
using static System.Single;

namespace Jalvorix.MotionEngine.Mesh;

public struct BoneWeight : IEquatable<BoneWeight>
{
    public float[] Weights;
    public int[] Indices;

    /// <summary>
    /// Equal when both arrays hold the same elements in the same order; two null arrays count as
    /// equal.
    /// </summary>
    public bool Equals(BoneWeight other)
    {
        return StructuralComparisons.StructuralEqualityComparer.Equals(Weights, other.Weights) &&
               StructuralComparisons.StructuralEqualityComparer.Equals(Indices, other.Indices);
    }

    public override bool Equals(object? obj)
    {
        return obj is BoneWeight other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Hashes the array contents, so equal values give equal hashes.
        return HashCode.Combine(StructuralComparisons.StructuralEqualityComparer.GetHashCode(Weights),
                                StructuralComparisons.StructuralEqualityComparer.GetHashCode(Indices));
    }

    /// <summary>
    /// Defers to Equals, so == compares contents too.
    /// </summary>
    public static bool operator ==(BoneWeight left, BoneWeight right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(BoneWeight left, BoneWeight right)
    {
        return !(left == right);
    }
}
