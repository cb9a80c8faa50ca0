/*
 * Persisted component that records an imported character's source file path and import date. When
 * the owning entity's visibility state changes, it also sets the alpha of the meshes found under
 * that entity.
 */
using System;
using Entities;
using Entities.Components.Animation;
using Entities.Extensions;
using Entities.Helper.Enums;
using MessagePack;

namespace Entities.Components
{
	[MessagePackObject]
	public class ImportedCharacterComponent : EntityComponent, IVisibilityStateHandler
	{
		[Key("sourcePath")]
		public string SourceFilePath { get; private set; }

		[Key("importDate")]
		public DateTime ImportDate { get; private set; }

		[IgnoreMember]
		public override string FriendlyName { get; } = "Imported Character Component";

		public void SetSourceFilePath(string filePath)
		{
			// Null is rejected here, but the property still starts out null until this method is
			// first called.
			if (filePath == null) throw new ArgumentNullException("filePath");
			SourceFilePath = filePath;
		}

		public void SetImportDate(DateTime importDate)
		{
			ImportDate = importDate;
		}

		public void OnEntityVisibilityStateChange(EntityVisibilityState newState)
		{
			var meshes = entity.GetComponentsInChildren<MeshBaseComponent>();
			if (meshes != null) {
				// One alpha is derived from the new state and assigned to every MeshBaseComponent
				// returned for the entity's children.
				var alpha = newState.ToAlpha();
				foreach (var mesh in meshes)
				{
					mesh.alpha = alpha;
				}
			}
		}
	}
}
