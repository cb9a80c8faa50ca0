/*
 * Keeps an ordered list of component ids alongside an id-to-component map. Only the ids are
 * serialized, and the map is rebuilt from a world after loading. The list fixes order and
 * persistence, while the map resolves ids and feeds the enumerator. The two must stay in step: an
 * id in the list with no map entry makes enumeration throw. AddComponent, CopyFrom and
 * RecoverTransformsFromOriginal fill both together, and OnDeserialize must run after loading
 * before any component is read.
 */
using Entities.Persistence.IWorld;
using System;
using System.Collections;
using System.Collections.Generic;
using MessagePack;
using Serilog;
using Entities.Components.Reference;
using Entities.Abstractions.Helper;

namespace Entities.Components
{
	[Obsolete("This concept should be replaced. See https://tracker.example/browse/RS2-5394 for more details.", false)]
	[MessagePackObject]
	public class MappingReference : IComponentReferenceIDHandler, IEnumerable<EntityComponent>
	{
		[IgnoreMember] readonly ILogger _logger;

		[Key("referenceList")] List<Guid> referenceList = new List<Guid>();

		/// <summary>
		/// Not serialized, so it is empty after loading until OnDeserialize fills it from the saved
		/// ids.
		/// </summary>
		[IgnoreMember] Dictionary<Guid, EntityComponent> componentMap = new Dictionary<Guid, EntityComponent>();

		/// <summary>
		/// A mapping holds many components, so it has no single id (as ComponentList).
		/// </summary>
		[IgnoreMember]
		public Guid ComponentID => throw new NotSupportedException();

		[SerializationConstructor]
		public MappingReference()
		{
			_logger = Logger.GetLogger<MappingReference>();
		}

		public EntityComponent GetComponent(System.Guid componentId)
		{
			if(componentMap.ContainsKey(componentId))
				return componentMap[componentId];
			return null;
		}

		/// <summary>
		/// Replaces the whole contents: everything is cleared first, then each component is added
		/// in array order. A repeated id keeps its first position, but the last instance wins.
		/// </summary>
		public void AddComponent(EntityComponent[] components)
		{
			Clear();
			foreach (var component in components)
			{
				AddComponent(component);
			}
		}

		public void Clear()
		{
			referenceList.Clear();
			componentMap.Clear();
		}

		/// <summary>
		/// A duplicate id overwrites the stored component without adding a second list entry, which
		/// keeps list and map one-to-one.
		/// </summary>
		public void AddComponent(EntityComponent component)
		{
			var id = component.guid;
			if (componentMap.ContainsKey(id))
			{
				componentMap[id] = component;
				return;
			}
			componentMap.Add(id, component);
			referenceList.Add(id);
		}

		/// <summary>
		/// Resolves each saved id through the world. The ContainsKey check skips the lookup for an
		/// id repeated in the list, and any id the world resolves to null throws with that id in
		/// the message.
		/// </summary>
		public void OnDeserialize(IWorldOfEntities world)
		{
			componentMap.Clear();
			foreach (var reference in referenceList)
			{
				if (!componentMap.ContainsKey(reference))
				{
					componentMap.Add(reference, world.GetComponentByID(reference));
				}

				if (componentMap[reference] == null)
					throw new Exception("Entity : " + reference + " Is not set to a component");
			}
		}
	   
		/// <summary>
		/// Rebinds to this entity's hierarchy by name. For each id of the other mapping, the
		/// component is fetched from the other world, and the first TransformComponent under
		/// entity.root whose entity has the same name is taken. Unmatched names are logged and
		/// dropped, so the result can be shorter than the source.
		/// </summary>
		public void RecoverTransformsFromOriginal(Entity entity, IWorldOfEntities otherWorld, MappingReference otherReference)
		{
			var entityTransforms = entity.root.GetComponentsInChildren<TransformComponent>();
			componentMap.Clear();
			referenceList.Clear();
			foreach (var reference in otherReference.referenceList)
			{
				var otherNode = otherWorld.GetComponentByID(reference);
				TransformComponent foundTransform = Array.Find(entityTransforms, (e) => e.entity.name == otherNode.entity.name);
				if (foundTransform != null)
				{
					AddComponent(foundTransform);
					continue;
				}
				_logger.Error("copy of original component is not found by name " + otherNode.entity.name);

			}
		}

		/// <summary>
		/// Copies in the other map's dictionary enumeration order, which is not guaranteed to match
		/// its list order. The component objects are shared, not cloned.
		/// </summary>
		public void CopyFrom(MappingReference otherReference)
		{
			componentMap.Clear();
			referenceList.Clear();
			foreach (var pair in otherReference.componentMap)
			{
				componentMap.Add(pair.Key, pair.Value);
				referenceList.Add(pair.Key);
			}
		}

		/// <summary>
		/// Renames an id while keeping its list position. If newId already has a map entry, that
		/// entry is overwritten with the moved component, and an unknown oldId does nothing.
		/// </summary>
		public void Internal_UpdateId(Guid oldId, Guid newId)
		{
			if (componentMap.ContainsKey(oldId))
			{
				int indexToUpdate = referenceList.IndexOf(oldId);
				referenceList.RemoveAt(indexToUpdate);
				referenceList.Insert(indexToUpdate, newId);
				var component = componentMap[oldId];
				componentMap.Remove(oldId);
				if (componentMap.ContainsKey(newId))
				{
					componentMap[newId] = component;
					return;
				}
				componentMap.Add(newId, component);
			}
		}

		/// <summary>
		/// Yields components in list order, looking each one up in the map.
		/// </summary>
		public IEnumerator<EntityComponent> GetEnumerator()
		{
			foreach (var item in referenceList)
			{
				yield return componentMap[item];
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
