/*
 * A base component that, once bound to an entity, gathers its own EntityReference and
 * IComponentReference members by reflection and resolves them against the entity's world after
 * deserialization.
 */
using System.Collections.Generic;
using Entities;
using Entities.Helper;

using System;
using System.Reflection;
using Entities.Components.Reference;
using MessagePack;

namespace Entities.Components
{
	public abstract class DependableEntityComponent : EntityComponent, IDeserializerHandler {
		[IgnoreMember] protected readonly List<EntityReference> entityDependencies = new List<EntityReference>();
		[IgnoreMember] protected readonly List<IComponentReference> componentDependencies = new List<IComponentReference>();

		/// <summary>
		/// The base call comes first so that entity is set before the references are used; the
		/// lists keep the member values as they are now.
		/// </summary>
		public override void InitEntity(Entity entity) {
			base.InitEntity(entity);
			UpdateAllEntityReferences();
			UpdateAllComponentReferences();
		}
		

		/// <summary>
		/// Null members were stored as null and are skipped here.
		/// </summary>
		public virtual void OnDeserialize() {
			foreach (var entityDependency in entityDependencies) {
				if (entityDependency == null) continue;
				_ = entityDependency.entityId;
				entityDependency?.Deserialize(entity.world);
			}

			foreach (var componentDependency in componentDependencies) {
				componentDependency?.Deserialize(entity.world);
			}
		}

		private void UpdateAllEntityReferences() {
			entityDependencies.Clear();
			foreach (var member in this.GetType().GetAllMembers(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
				// Matches the exact type only, while the component check also accepts derived
				// types and implementations.
				if (member.GetObjectType().Equals(typeof(EntityReference))) {
					entityDependencies.Add(member.GetValue(this) as EntityReference);
				}
			}
		}

		private void UpdateAllComponentReferences() {
			componentDependencies.Clear();
			foreach (var member in this.GetType().GetAllMembers(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
				if (typeof(IComponentReference).IsAssignableFrom(member.GetObjectType())) {
					componentDependencies.Add(member.GetValue(this) as IComponentReference);
				}
			}
		}
	}
}
