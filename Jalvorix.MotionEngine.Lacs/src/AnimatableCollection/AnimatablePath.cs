/*
 * Names an animation target by an ordered list of layer segments plus a key string. ToString
 * writes each segment name followed by '/', then '@' and the key, so segments "a" and "b" with key
 * "k" give "a/b/@k". Equality and hashing use both the segment names, in order, and the key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalvorix.MotionEngine.Lacs.AnimatableCollection
{
    public class AnimatablePath
    {
        public string Key { get; set; }

        /// <summary>
        /// The list of layer segments that make up the path.
        /// </summary>
        public readonly List<LayerSegment> Segments = new();

        public AnimatablePath()
        {
        }

        public AnimatablePath(LayerSegment segment)
        {
            Segments.Add(segment);
        }
        
        public AnimatablePath(LayerSegment[] segments)
        {
            // Passing a null array throws ArgumentNullException from AddRange.
            Segments.AddRange(segments);
        }
        
        public AnimatablePath(LayerSegment[] segments, string key) : this(segments)
        {
            Key = key;
        }

        public override string ToString()
        {
            StringBuilder output = new StringBuilder();
            foreach (var segment in Segments)
            {
                output.Append(segment.Name).Append('/');
            }

            output.Append('@').Append(Key);

            return output.ToString();
        }

        public override bool Equals(object obj)
        {
            return obj is AnimatablePath otherPath && Equals(otherPath);
        }

        public bool Equals(AnimatablePath otherPath)
        {
            if (ReferenceEquals(this, otherPath))
            {
                return true;
            }

            if (otherPath is null)
            {
                return false;
            }
            
            // The combined hash rejects most mismatches quickly; segments are then compared
            // one by one.
            var segmentsHash = SegmentsHash();
            // The cheap hash check runs first. SequenceEqual then compares names position by
            // position, so the same names in a different order are not equal.
            return segmentsHash == otherPath.SegmentsHash() && Key == otherPath.Key
                && Segments.SequenceEqual(otherPath.Segments);
        }

        private int SegmentsHash()
        {
            var hash = 0;
            foreach (LayerSegment segment in Segments)
            {
                // Each step folds the running hash into the next one, so the result depends on
                // segment order. An empty path hashes to 0.
                hash = System.HashCode.Combine(hash, segment.GetHashCode());
            }

            return hash;
        }

        public override int GetHashCode()
        {
            // A null key adds 0, so it hashes the same way as a key whose hash happens to be 0.
            // Equals still tells the two apart.
            return System.HashCode.Combine(SegmentsHash(), Key?.GetHashCode() ?? 0);
        }

        public static bool operator ==(AnimatablePath left, AnimatablePath right)
        {
            // Two nulls are equal, and a null compared with a non-null path is unequal, so Equals
            // is never called on null.
            return (left is null && right is null) || (left is not null && right is not null && left.Equals(right));
        }

        public static bool operator !=(AnimatablePath left, AnimatablePath right)
        {
            return !(left == right);
        }
    }
}
