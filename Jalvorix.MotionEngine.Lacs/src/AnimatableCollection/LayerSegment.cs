/*
 * Wraps a layer name so that paths compare segments by name. Equality is an ordinal string
 * comparison, so two null names are equal. A default or parameterless segment has a null name.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Jalvorix.MotionEngine.Lacs.AnimatableCollection
{
    public struct LayerSegment
    {
        public string Name { readonly get; set; }

        public LayerSegment()
        {
            Name = null;
        }
        public LayerSegment(string name)
        {
            Name = name;
        }

        public override readonly bool Equals([NotNullWhen(true)] object obj)
        {
            if (obj is LayerSegment segment)
            {
                // The unboxed segment converts implicitly to the nullable overload below, so both
                // Equals overloads share one name comparison.
                return Equals(segment);
            }

            return false;
        }

        public readonly bool Equals(LayerSegment? otherSegment)
        {
            // Only a null nullable argument is unequal here. A segment with a null Name still
            // equals another segment with a null Name.
            if (!otherSegment.HasValue)
            {
                return false;
            }

            return Name == otherSegment.Value.Name;
        }

        public override readonly int GetHashCode()
        {
            // Null names hash to 0, which keeps this consistent with null names comparing equal.
            return Name?.GetHashCode() ?? 0;
        }

        public static bool operator ==(LayerSegment left, LayerSegment right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(LayerSegment left, LayerSegment right)
        {
            return !(left == right);
        }
    }
}
