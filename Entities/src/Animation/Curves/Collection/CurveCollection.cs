using System;
using System.Collections.Generic;
using MessagePack;

namespace Entities.Animation.Curves.Collection
{
	/// <summary>
	/// Abstract collection type for all curve collections.
	/// </summary>
	[MessagePackObject(false)]
	[Obsolete("Replaced by new AnimX based curves.")]
	[Union(0, typeof(TimeCurveCollection))]
	[Union(1, typeof(SpatialCurveCollection))]
	[Union(2, typeof(RotationalCurveCollection))]
	public abstract class CurveCollection
	{
		/// <summary>
		/// Curve count in collection.
		/// </summary>
		[IgnoreMember]
		public abstract int count { get; }

		/// <summary>
		/// Paths in collection.
		/// </summary>
		[IgnoreMember]
		public abstract IEnumerable<string> paths { get; }

		/// <summary>
		/// Check if a curve exists for path.
		/// </summary>
		/// <param name="path">Path to check.</param>
		/// <returns>True if exists.</returns>
		public abstract bool DoesCurveExist(string path);

		/// <summary>
		/// Removing a path that is absent is a no-op, not an error.
		/// </summary>
		public abstract void RemoveCurveIfExists(string path);

		/// <summary>
		/// Grab curve as the base curve type  at specified path
		/// </summary>
		/// <param name="path">Path.</param>
		/// <returns>Instance at path.</returns>
		public abstract Curve GetBaseCurve(string path);

		/// <summary>
		/// Drops all curves by path; the curves themselves are not cleared.
		/// </summary>
		public abstract void Clear();

		/// <summary>
		/// Custom deserialization implementation.
		/// </summary>
		public virtual void Deserialize() { }
	}
}
