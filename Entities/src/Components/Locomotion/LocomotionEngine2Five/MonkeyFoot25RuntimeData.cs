using System.Numerics;

namespace Entities.Components.Locomotion.LocomotionEngine2Five
{
    /// <summary>
    /// Per-foot state carried from frame to frame; it has the same layout as MonkeyFootRuntimeData.
    /// </summary>
    public struct MonkeyFoot25RuntimeData
    {
        /// <summary>
        /// Do not use - Obselete from 2.4
        /// </summary>
        public bool locked;

        /// <summary>
        /// The four lock frames are still in use, even though locked itself no longer is.
        /// </summary>
        public int lockframe0;
        public int lockframe1;
        public int lockframe2;
        public int lockframe3;

        public bool snap;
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
