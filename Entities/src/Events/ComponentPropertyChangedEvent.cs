/*
 * Event data carrying an int key, an entity component, a property name and a value. All four are
 * set once in the constructor and read-only afterwards.
 */
using System;
using Entities.Components;

namespace Entities.Events
{
	public class ComponentPropertyChangedEvent : EventArgs
	{
		public int Key { get; private set; }
		public EntityComponent Component { get; private set; }
		public string PropertyName { get; private set; }
		public object Value { get; private set; }
		public ComponentPropertyChangedEvent(int key, EntityComponent component, string propertyName, object value)
		{
			Key = key;
			Component = component;
			PropertyName = propertyName;
			Value = value;
		}
	}
}
