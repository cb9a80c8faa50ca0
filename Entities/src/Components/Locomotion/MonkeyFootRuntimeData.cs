using System.Numerics;

namespace Entities.Components.Locomotion
{
    public struct MonkeyFootRuntimeData
    {
        /// <summary>
        /// lockframe0 to lockframe3 hold four frame indices kept for the lock state.
        /// </summary>
        public bool locked;
        public int lockframe0;
        public int lockframe1;
        public int lockframe2;
        public int lockframe3;

        public bool snap;
        /// <summary>
        /// snapSpacing is only used when snap is true.
        /// </summary>
        public float snapSpacing;

        /// <summary>
        /// The last collision point in skeleton/floor space
        /// </summary>
        public Vector3 localCollisionPoint;

        /// <summary>
        /// The last collision point in world space
        /// </summary>
        public Vector3 worldCollisionPoint;
    }
}
