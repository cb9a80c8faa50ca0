/*
 * Yields human body bones as consecutive enum values counted up from zero.
 */
using EntityTypes.Animation;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators
{
	public class HumanBodyBoneBaseEnumerator : IEnumerable<HumanBodyBone>
	{
		public IEnumerator<HumanBodyBone> GetEnumerator()
		{
			// Yields values 0 through LastBone - 1; LastBone itself is excluded.
			for (int i = 0; i < (int)HumanBodyBone.LastBone; i++)
			{
				yield return (HumanBodyBone)i;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class HumanBodyBoneAllEnumerator : IEnumerable<HumanBodyBone>
	{
		public IEnumerator<HumanBodyBone> GetEnumerator()
		{
			// The range continues past HumanBodyBone.LastBone for as many slots as
			// HumanGizmoBone.LastBone, and those values are still cast to HumanBodyBone.
			int totalNumberOfSlots = (int)HumanBodyBone.LastBone + (int)HumanGizmoBone.LastBone;
			for (int i = 0; i < totalNumberOfSlots; i++)
			{
				yield return (HumanBodyBone)i;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
