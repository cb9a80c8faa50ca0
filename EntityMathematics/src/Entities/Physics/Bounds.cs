using System;
using System.Numerics;
using MessagePack;

namespace Entities.Physics
{
    /// <summary>
    /// Axis-aligned box stored as a centre and extents (half the size on each axis). The
    /// two-argument constructor takes the extents, not the full size.
    /// </summary>
    [MessagePackObject]
    public struct Bounds
    {
        [Key("center")]
        public Vector3 Center;

        [Key("extents")]
        public Vector3 Extents;

        public Bounds(Vector3 center)
        {
            Center = center;
            Extents = Vector3.Zero;
        }

        public Bounds(Vector3 center, Vector3 extents)
        {
            Center = center;
            Extents = extents;
        }

        [IgnoreMember]
        public Vector3 Size => Extents * 2f;

        [IgnoreMember]
        public Vector3 Min => Center - Extents;

        [IgnoreMember]
        public Vector3 Max => Center + Extents;

        private void SetMinMax(Vector3 min, Vector3 max)
        {
            Extents = (max - min) * 0.5f;
            Center = min + Extents;
        }

        /// <summary>
        /// Grows the box so that it contains point.
        /// </summary>
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(Min, point), Vector3.Max(Max, point));

        /// <summary>
        /// Grows the box so that it contains bounds.
        /// </summary>
        public void Encapsulate(Bounds bounds) => SetMinMax(Vector3.Min(Min, bounds.Min), Vector3.Max(Max, bounds.Max));

        /// <summary>
        /// Moves every face outwards by amount, so the extents grow by amount on each axis.
        /// </summary>
        public void Expand(float amount) => Extents += new Vector3(amount, amount, amount);

        /// <summary>
        /// The axis-aligned box around this box rotated by rotation about its centre. The centre is
        /// kept; the extents become those of the rotated box.
        /// </summary>
        public Bounds AABBRotation(Quaternion rotation)
        {
            var m = Matrix4x4.CreateFromQuaternion(rotation);
            // Rows of the rotation matrix are the rotated basis axes (row-vector layout), so each
            // world extent is the sum of the absolute contributions of every local axis.
            var x = Math.Abs(m.M11) * Extents.X + Math.Abs(m.M21) * Extents.Y + Math.Abs(m.M31) * Extents.Z;
            var y = Math.Abs(m.M12) * Extents.X + Math.Abs(m.M22) * Extents.Y + Math.Abs(m.M32) * Extents.Z;
            var z = Math.Abs(m.M13) * Extents.X + Math.Abs(m.M23) * Extents.Y + Math.Abs(m.M33) * Extents.Z;
            return new Bounds(Center, new Vector3(x, y, z));
        }
    }
}
