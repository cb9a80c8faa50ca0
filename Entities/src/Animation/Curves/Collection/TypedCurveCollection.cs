using System;
using System.Collections.Generic;
using MessagePack;

namespace Entities.Animation.Curves.Collection
{
	/// <summary>
	/// Collection of curves by typed (curve type.)
	/// </summary>
	/// <typeparam name="TimeType">Time dimension type of the curves.</typeparam>
	/// <typeparam name="CurveType">Curve type stored in the collection.</typeparam>
	[MessagePackObject(false)]
	[Obsolete("Replaced by new AnimX based curves.")]
	public abstract class TypedCurveCollection<TimeType, CurveType> : CurveCollection where CurveType : CurveWithTimeDimension<TimeType>
	{
		/// <summary>
		/// This curves thread safe lock object.
		/// </summary>
		[IgnoreMember]
		public readonly object curveThreadLock = new object();

		/// <summary>
		/// Dictionary of path to curve.
		/// </summary>
		[Key("curves")]
		protected Dictionary<string, CurveType> pathedCurves { get; set; } = new Dictionary<string, CurveType>();

		#region Serialized Accessors

		/// <summary>
		/// Curve count in collection.
		/// </summary>
		[IgnoreMember]
		public override int count
		{
			get { return pathedCurves.Count; }
		}

		/// <summary>
		/// Paths in collection.
		/// </summary>
		[IgnoreMember]
		public override IEnumerable<string> paths
		{
			// This returns the live key collection, not a snapshot, so iterating it is not covered
			// by the lock.
			get { return pathedCurves.Keys; }
		}

		/// <summary>
		/// Grab curve as the base curve type  at specified path
		/// </summary>
		/// <param name="path">Path.</param>
		/// <returns>Instance at path.</returns>
		public override Curve GetBaseCurve(string path)
		{
			lock (curveThreadLock)
			{
				return GetCurve(path);
			}
		}

		/// <summary>
		/// Check if a curve exists for path.
		/// </summary>
		/// <param name="path">Path to check.</param>
		/// <returns>True if exists.</returns>
		public override bool DoesCurveExist(string path)
		{
			lock (curveThreadLock)
			{
				// The lock is re-entrant, so calls from AddCurve, which already holds it, do not
				// block.
				return pathedCurves.ContainsKey(path);
			}
		}

		public override void RemoveCurveIfExists(string path)
		{
			lock (curveThreadLock)
			{
				pathedCurves.Remove(path);
			}
		}

		#endregion

		#region API

		/// <summary>
		/// Grab curve of type stored in collection.
		/// </summary>
		/// <param name="path">Path to get curve from.</param>
		/// <returns>Instance at path.</returns>
		public CurveType GetCurve(string path)
		{
			lock (curveThreadLock)
			{
				if (pathedCurves.TryGetValue(path, out var ret))
				{
					return ret;
				}

				return default;
			}
		}

		/// <summary>
		/// Add a curve to a path.
		/// </summary>
		/// <param name="path">Path to add curve to</param>
		/// <param name="curve">Curve to store in collection.</param>
		public string AddCurve(string path, CurveType curve)
		{
			lock (curveThreadLock)
			{
				if (DoesCurveExist(path))
				{
					// Duplicate paths are rejected here, unlike AddCurves in the time collection,
					// which relies on Dictionary.Add.
					throw new Exception("Curve for path '" + path + "' already exists");
				}

				pathedCurves.Add(path, curve);

				return path;
			}
		}

		/// <summary>
		/// Grab all curves from collection as a list.
		/// </summary>
		/// <returns>List of all curves in collection.</returns>
		public List<CurveType> GetAllCurves()
		{
			var ret = new List<CurveType>();

			lock (curveThreadLock)
			{
				ret.AddRange(pathedCurves.Values);
			}

			return ret;
		}

		/// <summary>
		/// Finds all curves that match a predicate.
		/// </summary>
		/// <param name="predicate">Predicate to evaluate path by.</param>
		/// <returns>List of curves that mathed predicate.</returns>
		public List<CurveType> Find(Func<string, bool> predicate)
		{
			var ret = new List<CurveType>();

			lock (curveThreadLock)
			{
				foreach (var curve in pathedCurves)
				{
					// The predicate runs while the lock is held, so it must not block on another
					// thread that uses this collection.
					if (predicate.Invoke(curve.Key))
					{
						ret.Add(curve.Value);
					}
				}
			}

			return ret;
		}

		#endregion

		/// <summary>
		/// Deserialization implementation where we want to call each curves deserialization for custom implementation.
		/// </summary>
		public override void Deserialize()
		{
			base.Deserialize();

			// This runs without the lock and is expected to be called right after deserialization,
			// before the collection is shared.
			foreach (var curve in pathedCurves.Values)
			{
				curve.Deserialize();
			}
		}

		public override void Clear()
		{
			lock (curveThreadLock)
			{
				pathedCurves.Clear();
			}
		}

	}
}
