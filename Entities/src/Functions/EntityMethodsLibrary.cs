/*
 * Helpers for entities and time curves. RemoveFromWorld detaches an entity through its own world
 * reference. The other two methods thin a curve by deleting each key whose value equals the value
 * of the key just before it.
 */
using Entities.Animation.Curves;
using Entities.Animation.Keys.TimeKeys;
using Entities.Helper;
using System;

namespace Entities.Functions
{
	public static class EntityMethodsLibrary
	{
		public static void RemoveFromWorld(Entity entity)
		{
			entity.world.Remove(entity);
		}

		[Obsolete("This should be replaced by equivalent features in LACS.")]
		public static void DeleteContinuousKeysWithSameValue(TimeCurve curve)
		{
			// The loop walks from the last key down to index 1, so a removal never shifts a key
			// that is still to be checked, and the first key always stays. For example, values
			// A,A,A,B: B is kept, then keys 2 and 1 are removed, leaving A,B.
			int lastKeyIndex = curve.keyCount - 1;
			// Check all keys, except the first one.
			for (int i = 1, j = lastKeyIndex; j >= i; --j)
			{
				var current = curve.GetKeyAt(j);
				var prev = curve.GetKeyAt(j - 1);

				if (!Equals(current.GetValue(), prev.GetValue()))
				{
					continue;
				}

				curve.RemoveKey(current);
			}
		}

		[Obsolete("This should be replaced by equivalent features in LACS.")]
		public static void DeleteContinuousKeysWithSameValueFromLastToCount(TimeCurve curve, int count)
		{
			int lastKeyIndex = curve.keyCount - 1;
			// Check all keys, except the first one.
			for (int i = Math.Max(curve.keyCount - count, 1), j = lastKeyIndex; j >= i; --j)
			{
				TimeCurveKey current = curve.GetKeyAt(j);
				TimeCurveKey prev = curve.GetKeyAt(j - 1);

				// Both values are unboxed as bool, so this method only works on curves whose keys
				// hold bool values.
				if ((bool)current.GetValue() != (bool)prev.GetValue())
				{
					continue;
				}

				curve.RemoveKey(current);
			}
		}
	}
}
