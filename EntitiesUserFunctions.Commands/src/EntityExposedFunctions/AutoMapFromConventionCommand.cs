/*
 * Maps a humanoid's bones to entities automatically using one of three naming conventions, with
 * undo support. The constructor records the current bone-to-entity mapping as an array covering
 * every base bone. Do runs the chosen auto-mapping and records the result. Undo and Redo replay
 * the stored arrays through SynchronizeMapping, so Redo relies on Do having run once to fill the
 * new mapping.
 */
using System;
using System.Collections.Generic;
using Entities.Animation;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Reference;
using Entities.Connection;
using Entities.Enumerators;
using EntityTypes.Animation;

namespace EntitiesUserFunctions.Commands.EntityExposedFunctions
{
	public class AutoMapFromConventionCommand : ICommand
	{
		/// <summary>
		/// Snapshot of the mapping at construction, used by Undo; newBoneToEntityReferences is
		/// filled by Do and used by Redo.
		/// </summary>
		private HumanoidComponent.BoneToEntityReference[] oldBoneToEntityReferences;
		private HumanoidComponent.BoneToEntityReference[] newBoneToEntityReferences;
		
		private HumanoidComponent humanoidComponent;
		
		private Convention convention;
		
		public string doPath { get; }

		public string undoPath { get; }

		public object[] doValues { get; private set; }

		public object[] undoValues { get; }

		public AutoMapFromConventionCommand(HumanoidComponent humanoidComponent, Convention convention)
		{
			this.humanoidComponent = humanoidComponent;
			doPath = undoPath = SerializedPropertyChange.BuildPath(new[]
				{ humanoidComponent.TotalPath, nameof(HumanoidComponent.SynchronizeMapping) });

			this.convention = convention;
			
			List<HumanoidComponent.BoneToEntityReference> boneToEntities = new List<HumanoidComponent.BoneToEntityReference>();

			// With no mapped bones, the snapshot lists every base bone with a default id, so
			// undoing clears whatever the auto-mapping assigned.
			if (humanoidComponent.entitybones.Count == 0)
			{
				foreach (HumanBodyBone humanBodyBone in new HumanBodyBoneBaseEnumerator())
				{
					boneToEntities.Add(new HumanoidComponent.BoneToEntityReference()
					{
						bone = humanBodyBone,
						entityReferenceGUID = default
					});
				}
			}
			else
			{
				// For example, if only Hips and Spine are mapped, the snapshot holds those two
				// with their entity ids, and the loop below adds each other base bone with a
				// default id.
				foreach (KeyValuePair<HumanBodyBone, EntityReference> keyValuePair in humanoidComponent.entitybones)
				{
					boneToEntities.Add(new HumanoidComponent.BoneToEntityReference()
					{
						bone = keyValuePair.Key,
						entityReferenceGUID = keyValuePair.Value.entityId
					});
				}

				// Base bones without a mapping are listed with a default id, so undo clears them too.
				foreach (HumanBodyBone humanBodyBone in new HumanBodyBoneBaseEnumerator())
				{
					if (boneToEntities.Exists(b => b.bone == humanBodyBone))
						continue;

					boneToEntities.Add(new HumanoidComponent.BoneToEntityReference()
					{
						bone = humanBodyBone,
						entityReferenceGUID = default
					});
				}
			}

			oldBoneToEntityReferences = boneToEntities.ToArray();

			undoValues = new object[] { oldBoneToEntityReferences };
		}

		public bool Do()
		{
			if (humanoidComponent == null)
				return false;

			// Each enum value selects one AutoMap method; any other value throws before the new
			// mapping is read.
			switch (convention)
			{
				case Convention.FromJalvorixConvention:
					humanoidComponent.AutoMapFromJalvorixConvention();
					break;
				case Convention.FromMotionLibraryConvention:
					humanoidComponent.AutoMapFromMotionLibraryConvention();
					break;
				case Convention.FromHumanIkConvention:
					humanoidComponent.AutoMapFromHumanIKConvention();
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			List<HumanoidComponent.BoneToEntityReference> boneToEntities = new List<HumanoidComponent.BoneToEntityReference>();
			
			// Only bones present in entitybones after mapping are recorded; unmapped base bones
			// are not added here as they are in the constructor.
			foreach (KeyValuePair<HumanBodyBone,EntityReference> keyValuePair in humanoidComponent.entitybones)
			{
				boneToEntities.Add(new HumanoidComponent.BoneToEntityReference()
				{
					bone = keyValuePair.Key,
					entityReferenceGUID = keyValuePair.Value.entityId
				});
			}

			newBoneToEntityReferences = boneToEntities.ToArray();

			doValues = new object[] { newBoneToEntityReferences };
			
			return true;
		}

		public bool Undo()
		{
			if (humanoidComponent == null)
				return false;

			humanoidComponent.SynchronizeMapping(oldBoneToEntityReferences);
			
			return true;
		}

		public bool Redo()
		{
			if (humanoidComponent == null)
				return false;

			humanoidComponent.SynchronizeMapping(newBoneToEntityReferences);
			
			return true;
		}
		
		/// <summary>
		/// Selects the auto-mapping Do runs; the value is fixed at construction.
		/// </summary>
		public enum Convention
		{
			FromJalvorixConvention,
			FromMotionLibraryConvention,
			FromHumanIkConvention
		}
	}
}
