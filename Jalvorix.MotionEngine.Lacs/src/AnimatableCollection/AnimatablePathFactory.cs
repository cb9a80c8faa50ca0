/*
 * Fluent builder for AnimatablePath. PathFor starts an empty path, each Layer call appends a
 * segment, and Key sets the key and returns that same path instance.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalvorix.MotionEngine.Lacs.AnimatableCollection
{
    public class AnimatablePathFactory
    {
        private readonly AnimatablePath _path = new AnimatablePath();

        public static AnimatablePathFactory PathFor()
        {
            return new AnimatablePathFactory();
        }

        public AnimatablePathFactory Layer(string name)
        {
            _path.Segments.Add(new LayerSegment(name));
            return this;
        }

        public AnimatablePath Key(string key)
        {
            _path.Key = key;
            // The factory keeps this reference, so calling Layer again after Key also changes the
            // path already returned.
            return _path;
        }
    }
}
