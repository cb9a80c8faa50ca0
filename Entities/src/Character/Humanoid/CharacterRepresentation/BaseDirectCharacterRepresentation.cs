using System;
using System.Collections.Generic;
using Entities.Components;
using Entities.Enumerators;
using EntityTypes.Animation;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
	/// <summary>
	/// Builds a view by matching node names in a hierarchy against a bone table supplied by the
	/// subclass, after locating the pelvis to detect a shared name prefix.
	/// </summary>
	public abstract class BaseDirectCharacterRepresentation : ICharacterRepresentation
	{
		protected abstract HumanoidCharacterBoneMap GetHumanoidCharacterBoneMap();

		/// <summary>
		/// Returns an invalid view rather than throwing when no pelvis is found or when two nodes
		/// claim the same bone.
		/// </summary>
		public ICharacterView GetNewView(Entity hierarchy)
		{
			if (hierarchy == null)
			{
				throw new ArgumentNullException(nameof(hierarchy));
			}

			HumanoidCharacterBoneMap characterBoneMap = GetHumanoidCharacterBoneMap();

			CustomCharacterRepresentationView view = new CustomCharacterRepresentationView(hierarchy);

			// The Hips entry is required: pelvis detection and prefix discovery both start from
			// it.
			string pelvisName = characterBoneMap[HumanBodyBone.Hips];
			(Entity pelvis, string boneNamespace) = LookForPelvisAndNamespace(hierarchy, pelvisName);

			// Didn't find a pelvis
			if (pelvis == null)
			{
				view.SetIsNotValid();
				return view;
			}

			AllEntitiesInHierarchyEnumerable enumerable = new AllEntitiesInHierarchyEnumerable(hierarchy);
			foreach (Entity entity in enumerable)
			{
				// Only go through stuff without a mesh.
				// Cuts down the list and means that the skinned mesh renderer's bones won't be considered the "real" ones.
				if (entity.GetComponent<MeshComponent>() == null)
				{
					// Check for each bone if it matches the character namespace
					for (int i = 0; i < 69; i++)
					{
						HumanBodyBone bone = (HumanBodyBone)i;
						if (bone != HumanBodyBone.LastBone)
						{
							if (EntityMatchesBone(
								    entity.name,
								    string.IsNullOrEmpty(boneNamespace)
									    ? characterBoneMap[bone]
									    : boneNamespace + characterBoneMap[bone], characterBoneMap.matchingPattern))
							{
								if (view.map.ContainsKey(bone))
								{
									// Only 1 bone should be mapped per desired bone.  Stop considering this view as valid.
									view.SetIsNotValid();
									return view;
								}
								view.map[bone] = entity;
								
								// Stop at the first bone a node matches, so one node is never
								// assigned to two bones. Under Contains or Pre matching, table
								// order decides which bone wins.
								break;
							}
						}
					}
				}
			}

			return view;
		}

		/// <summary>
		/// Case-insensitive comparison. A null bone name means the table has no entry, so it is
		/// reported as no match instead of throwing. Unknown patterns also never match.
		/// </summary>
		internal static bool EntityMatchesBone(string entityName, string boneName,
			HumanoidCharacterBoneMap.NameMatchingPattern matchingPattern)
		{
			if (boneName == null)
			{
				return false;
			}

			return matchingPattern switch
			{
				HumanoidCharacterBoneMap.NameMatchingPattern.Exact => entityName.Equals(boneName,
					StringComparison.InvariantCultureIgnoreCase),
				HumanoidCharacterBoneMap.NameMatchingPattern.Contains => (entityName.IndexOf(boneName,
					StringComparison.InvariantCultureIgnoreCase) >= 0),
				HumanoidCharacterBoneMap.NameMatchingPattern.Pre => entityName.StartsWith(boneName,
					StringComparison.InvariantCultureIgnoreCase),
				HumanoidCharacterBoneMap.NameMatchingPattern.Post => entityName.EndsWith(boneName,
					StringComparison.InvariantCultureIgnoreCase),

				_ => false,
			};
		}

		/// <summary>
		/// Returns the first node with children whose name contains the pelvis name, together with
		/// the text before it as the prefix. With pelvis "Hips", a node "Rig:Hips" whose children
		/// all start with "Rig:" yields prefix "Rig:". Leaf nodes are skipped so that a mesh or end
		/// node bearing the name is not chosen.
		/// </summary>
		internal static (Entity, string) LookForPelvisAndNamespace(Entity hierarchy, string pelvisName)
		{
			// Candidates for pelvis.
			// 1) Contains the pelvisName as a part of it, and all other nodes with the same string part have the same number of children.

			string lcPelvisName = pelvisName.ToLowerInvariant();
			AllEntitiesInHierarchyEnumerable enumerable = new AllEntitiesInHierarchyEnumerable(hierarchy);
			foreach (Entity entity in enumerable)
			{
				if (entity.childCount != 0)
				{
					if (EntityMatchesBone(entity.name.ToLowerInvariant(), lcPelvisName,
						HumanoidCharacterBoneMap.NameMatchingPattern.Contains))
					{
						// If lengths of both strings are equal, there is no namespace to account for
						if (entity.name.ToLowerInvariant().CompareTo(lcPelvisName) == 0)
						{
							// An exact name match means there is no prefix. Empty tells the caller
							// to use table names unchanged.
							return (entity, string.Empty);
						}

						// Otherwise, look for namespace
						int indexOfPelvisWithinString = entity.name.ToLowerInvariant().IndexOf(lcPelvisName);
						ReadOnlySpan<char> namespaceStr = entity.name.AsSpan(0, indexOfPelvisWithinString);
						// Check for all children of transform, and see if they have the same start name
						bool childrenHaveNamespace = true;

						for (int i = 0; i < entity.childCount; i++)
						{
							// Unlike the name matching, this prefix check is ordinal and
							// case-sensitive. A node with no prefix passes trivially, since every
							// name starts with the empty span.
							if (!entity.GetChild(i).name.AsSpan().StartsWith(namespaceStr))
							{
								childrenHaveNamespace = false;
								break;
							}
						}


						if (childrenHaveNamespace)
						{
							return (entity, namespaceStr.ToString());
						}
					}
				}
			}

			// No candidate qualified; callers must treat a null pelvis as failure.
			return (null, string.Empty);
		}

		public class CustomCharacterRepresentationView : ICharacterView
		{
			private readonly Entity _hierarchy;

			/// <summary>
			/// Each bone maps to at most one node. GetNewView invalidates the view instead of
			/// overwriting a duplicate.
			/// </summary>
			internal readonly Dictionary<HumanBodyBone, Entity> map = new Dictionary<HumanBodyBone, Entity>();

			private bool _isValid = true;

			public CustomCharacterRepresentationView(Entity hierarchy)
			{
				_hierarchy = hierarchy;
			}

			public Entity GetHierarchy()
			{
				return _hierarchy;
			}

			public int GetNumberOfBonesMapped()
			{
				return map.Count;
			}

			public bool IsValid()
			{
				return _isValid;
			}

			internal bool IsBoneMapped(HumanBodyBone bone)
			{
				return map.ContainsKey(bone);
			}

			internal void SetIsNotValid()
			{
				_isValid = false;
			}

			/// <summary>
			/// Writes every mapped bone into the nearest HumanoidComponent on this node or its
			/// ancestors, and throws if none exists. Validity is not checked here.
			/// </summary>
			public void ApplyRepresentation()
			{
				if (_hierarchy.TryGetComponentInParent(out HumanoidComponent humanoid))
				{
					foreach (KeyValuePair<HumanBodyBone, Entity> pair in map)
					{
						humanoid.SetBoneEntityReference(pair.Key, pair.Value, false);
					}
				}
				else
				{
					throw new HumanoidComponentNotFoundException();
				}
			}
		}
	}
}
