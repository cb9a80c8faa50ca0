using EntityTypes.Animation;
using System.Collections.Generic;


namespace Entities.Character.Humanoid
{
	/// <summary>
	/// Class that defines a human body part, that is a group of bones that belong to the same category (H-Spine, index finger, left leg, etc..)
	/// </summary>
	public class HumanBodyPart
	{
		/// <summary>
		/// Groups one body part's bones in chain order, so the first and last elements are the
		/// chain's ends.
		/// </summary>
		public HumanBodyPartIndex bodyPart { get; private set; } = HumanBodyPartIndex.NONE;

		public bool optional { get; private set; } = false;

		public List<HumanBodyBone> nodes { get; private set; } = new List<HumanBodyBone>();

		public List<HumanMappingRule> rules { get; set; } = new List<HumanMappingRule>();

		public HumanBodyPart(HumanBodyPartIndex bodyPart, List<HumanBodyBone> nodes, bool optional = false)
		{
			this.bodyPart = bodyPart;
			this.nodes = nodes;
			this.optional = optional;
		}

		public HumanBodyBone GetFirstElement()
		{
			// Only a null list falls back to NONE; an empty list still throws on the index.
			if (nodes == null)
			{
				return HumanBodyBone.NONE;
			}

			return nodes[0];
		}

		public HumanBodyBone GetLastElement()
		{
			if (nodes == null)
			{
				return HumanBodyBone.NONE;
			}

			return nodes[nodes.Count - 1];
		}
	}
}
