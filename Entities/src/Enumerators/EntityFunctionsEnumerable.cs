/*
 * Pairs a display name with an action on an entity, and offers a fixed list of such actions for
 * enumeration. At present the list is a single "Delete" entry bound to
 * EntityMethodsLibrary.RemoveFromWorld.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Entities.Functions;

namespace Entities.Enumerators
{
	public class EntityMethod
	{
		public string Name { get; private set; }
		private Action<Entity> _method;

		public void Execute(Entity entity)
		{
			_method(entity);
		}

		public EntityMethod(string name, Action<Entity> method)
		{
			_method = method;
			Name = name;
		}
	}
	public class EntityFunctionsEnumerable : IEnumerable<EntityMethod>
	{
		public IEnumerator<EntityMethod> GetEnumerator()
		{
			foreach (var entityMethod in entityMethods)
			{
				yield return entityMethod;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Built per instance; the enumerator yields the entries in this order.
		/// </summary>
		private List<EntityMethod> entityMethods = new List<EntityMethod>
		{
			new EntityMethod("Delete", EntityMethodsLibrary.RemoveFromWorld)
		};
	}
}
