/*
 * Exposes an event-raising list as a container of nested item details and keeps those details in
 * step with the list. List edits go through the list's own methods, or through an add method named
 * by the attribute. The nested details change only in the handlers below, which run when the list
 * raises its added, removed or moved events. Subscription depends on the addListeners flag.
 * SetValue and Dispose move or drop the subscription so it always follows the list currently held.
 */
using Entities.Abstractions.Generics;
using System;
using System.Reflection;

namespace Entities.ExposedDetails.DetailContainers
{
	public class ExposedEventListContainer : ExposedArrayContainer
	{
		/// <summary>
		/// Set once from addListeners; AddListeners and RemoveListeners both check it, so
		/// subscribing and unsubscribing stay symmetric.
		/// </summary>
		private bool isListening;

		public ExposedEventListContainer(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, EntityTypes.ExposedDetails.Attributes.ExposedPropertyAttribute attribute, bool addListeners = true) : base(memberInfo, rootDetail, parentDetail, attribute)
		{
			isListening = addListeners;

			// Settings are copied only for a list attribute; for any other attribute the base
			// class defaults stay.
			if (attribute is EntityTypes.ExposedDetails.Attributes.ExposedPropertyListAttribute listAttribute)
			{
				isModifiable = listAttribute.isModifiable;
				isReorderable = listAttribute.isReorderable;
				isExpandable = listAttribute.isExpandable;
				instanceTypes = listAttribute.instanceTypes;

				if (listAttribute.addMethodName != null)
				{
					// The add method is looked up by name on the declaring type and then called on
					// the current owner each time an item is added.
					MethodInfo addMethodInfo = memberInfo.DeclaringType.GetMethod(listAttribute.addMethodName);
					addMethod = (obj) => addMethodInfo.Invoke(GetOwner(), new object[] { obj });
				}

				if (listAttribute.listItemFriendlyNameMethodName != null)
				{
					// Looked up by name on each item's runtime type at every call; a null item or
					// a type lacking the method gives the text "null".
					listItemFriendlyNameMethod = (listItem) =>
					{
						if (listItem == null) return "null";
						MethodInfo method = listItem.GetType().GetMethod(listAttribute.listItemFriendlyNameMethodName);
						if (method == null)
							return "null";
						return (string)method.Invoke(listItem, null);
					};
				}
				else
				{
					listItemFriendlyNameMethod = (listItem) => listItem == null ? "null" : listItem.ToString();
				}
			}

			// Subscribes to whatever list the member holds at construction; a null list is left
			// unsubscribed.
			AddListeners();
		}

		public override void CreateAndAddInstanceOfType(Type type)
		{
			// Needs a public parameterless constructor on the type, and goes through AddInstance
			// so any attribute add method is used.
			object instance = Activator.CreateInstance(type);
			AddInstance(instance);
		}

		public override void InsertInstanceAt(int index, object instance)
		{
			IEventList eventList = (IEventList)GetValue();
			// A null list makes this a no-op; AddInstance and RemoveInstanceAt cast and call
			// without that check, so a null list throws there.
			eventList?.Insert(index, instance);
		}

		public override void AddInstance(object instance)
		{
			if (addMethod != null)
			{
				addMethod.Invoke(instance);
			}
			else
			{
				((IEventList)GetValue()).Add(instance);
			}
		}

		public override void Move(int from, int to)
		{
			IEventList eventList = (IEventList)GetValue();
			eventList?.MoveObject(from, to);
		}

		public override void RemoveInstanceAt(int index)
		{
			((IEventList)GetValue()).RemoveAt(index);
		}

		// The synced list edits are named after these ("#Add", "#InsertAt", "#RemoveAt" in
		// SerializedPropertyChange), and commands build their paths with nameof.
		public void Add(object instance) => AddInstance(instance);
		public void InsertAt(int index, object instance) => InsertInstanceAt(index, instance);
		public void RemoveAt(int index) => RemoveInstanceAt(index);

		/// <summary>
		/// The addListeners argument is stored here, so this constructor subscribes only if
		/// addListeners is true.
		/// </summary>
		public ExposedEventListContainer(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod, bool addListeners = true) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
		{
			isListening = addListeners;
			AddListeners();
		}

		public override void SetValue(object value)
		{
			// Unsubscribing must come before the value changes, because RemoveListeners reads the
			// current list through GetValue.
			RemoveListeners();
			base.SetValue(value);
			// Subscribes to the new list so its events update the nested details.
			AddListeners();
		}

		public override void Dispose()
		{
			base.Dispose();
			RemoveListeners();
		}

		private void AddListeners()
		{
			if (isListening)
			{
				// With a null list nothing is subscribed, and a later SetValue is what attaches
				// listeners.
				IEventList eArrayList = (IEventList)GetValue();
				if (eArrayList != null)
				{
					eArrayList.onObjectAddedAt += EventListOnObjectAddedAt;
					eArrayList.onObjectRemovedAt += EventListOnObjectRemovedAt;
					eArrayList.onObjectMoved += EventListOnObjectMove;
				}
			}
		}

		private void RemoveListeners()
		{
			if (isListening)
			{
				IEventList eventList = (IEventList)GetValue();
				if (eventList != null)
				{
					eventList.onObjectAddedAt -= EventListOnObjectAddedAt;
					eventList.onObjectRemovedAt -= EventListOnObjectRemovedAt;
					eventList.onObjectMoved -= EventListOnObjectMove;
				}
			}
		}

		private void EventListOnObjectRemovedAt(object sender, Abstractions.Events.EventArgsObjectIndex<object> e)
		{
			// Later details each move back one slot: removing at 1 from details indexed 0..3 turns
			// the old 2 and 3 into 1 and 2.
			nestedDetails.RemoveAt(e.index);
			for (int i = e.index; i < nestedDetails.Count; i++)
			{
				nestedDetails[i].index--;
			}
		}

		private void EventListOnObjectAddedAt(object sender, Abstractions.Events.EventArgsObjectIndex<object> e)
		{
			// The new detail gets its inserted position as its index; later details shift up one
			// slot and are reindexed here.
			nestedDetails.Insert(e.index, ExposedPropertyFactory.GetListItem(e.value, e.index, rootDetail, this, listItemFriendlyNameMethod));
			// Inserting at 2 into details indexed 0..3 leaves the new detail at 2 and turns the
			// old 2 and 3 into 3 and 4.
			for (int i = e.index + 1; i < nestedDetails.Count; i++)
			{
				nestedDetails[i].index++;
			}
		}

		private void EventListOnObjectMove(object sender, Abstractions.Events.EventArgsMovedObject<object> e)
		{
			int prev = e.previousIndex;
			int next = e.nextIndex;
			// Every detail between the two positions shifts by one slot, so all indices are
			// rewritten from their list positions below.
			nestedDetails.MoveObject(prev, next);

			for (int i = 0; i < nestedDetails.Count; i++)
			{
				nestedDetails[i].index = i;
			}
		}
	}
}
