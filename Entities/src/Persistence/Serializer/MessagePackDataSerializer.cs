/*
 * Delegates to the static MessagePack wrapper in both directions and, after deserializing, calls
 * OnDeserialize on any result that implements the deserializer-handler interface.
 */
using Entities.Components;
using System;

namespace Entities.Persistence.Serializer
{
	public class MessagePackDataSerializer : IDataSerializer
	{
		public virtual object Deserialize (Type type, byte[] data)
		{
			var obj = MessagePackWrapper.Deserialize(type,data);
			if (obj is IDeserializerHandler behaviourInterface)
            {
				behaviourInterface.OnDeserialize();
            }

			return obj;
		}

		/// <summary>
		/// Goes through the typed overload so the OnDeserialize hook also runs for generic calls.
		/// </summary>
		public virtual T Deserialize<T> (byte[] data) where T : class
		{
			return (T)Deserialize (typeof (T), data);
		}

		public virtual byte[] Serialize<T> (T obj) where T : class
		{
			return MessagePackWrapper.Serialize<T> (obj);
		}

		public virtual byte[] Serialize (Type type, object obj)
		{
			return MessagePackWrapper.Serialize (type, obj);
		}
	}
}
