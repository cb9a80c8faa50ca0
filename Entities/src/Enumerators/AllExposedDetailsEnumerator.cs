/*
 * Walks every exposed detail under a root breadth-first. It starts from the root's top-level
 * details and appends each container's nested details to a work list when that container is
 * reached. Each enumeration rebuilds the list from the root.
 */
using Entities.ExposedDetails;
using Entities.ExposedDetails.DetailContainers;
using System.Collections.Generic;

namespace Entities.Enumerators
{
	public class AllExposedDetailsEnumerator : IEnumerable<BaseExposedDetail>
	{
		private readonly BaseExposedRootDetail exposedRootDetail;

		public AllExposedDetailsEnumerator(BaseExposedRootDetail exposedRootDetail)
		{
			this.exposedRootDetail = exposedRootDetail;
		}

		public IEnumerator<BaseExposedDetail> GetEnumerator()
		{
			List<BaseExposedDetail> allItems = new List<BaseExposedDetail>();
			allItems.AddRange(exposedRootDetail.exposedDetails);

			// Count is read on every pass, so children appended below are visited after all
			// earlier items. A root holding [A(a1, a2), B] yields A, B, a1, a2. Details that are
			// neither leaf nor container are skipped.
			for (int i = 0; i < allItems.Count; i++)
			{
				BaseExposedDetail item = allItems[i];
				if (item is ExposedLeaf exposedLeaf)
				{
					yield return exposedLeaf;
				}
				else if (item is ExposedContainer container)
				{
					yield return item;
					allItems.AddRange(container.nestedDetails);
				}
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
