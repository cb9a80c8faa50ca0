using System;
using MessagePack;
using MessagePack.Resolvers;
using Entities.Exceptions;
using Entities.MessagePackFormatters;

namespace Entities.Persistence.Serializer
{
    /// <summary>
    /// Serializer using MessagePack
    /// https://github.com/neuecc/MessagePack-CSharp
    /// </summary>
    public static class MessagePackWrapper
    {
        /// <summary>
        /// Replaces the process-wide MessagePackSerializer.DefaultOptions, so every
        /// MessagePackSerializer caller is affected once this class is first touched. Resolvers are
        /// tried in order, so the entity formatters win over the standard ones.
        /// </summary>
        static MessagePackWrapper()
        {
            var rootResolver = CompositeResolver.Create(
            EntitiesFormatterResolver.Instance,
            StandardResolverAllowPrivate.Instance,
            StandardResolver.Instance
            );
            // settings
            MessagePackSerializer.DefaultOptions = MessagePackSerializerOptions.Standard.WithResolver(rootResolver);
        }

        /// <summary>
        /// Serializes the specified object into a byte array.
        /// If the provided object is null, null is returned.
        /// </summary>
        public static byte[] Serialize<T>(T obj) where T : class
        {
            if (obj == null) return null;

            // Null options make MessagePack fall back to the DefaultOptions set in the static
            // constructor.
            return MessagePackSerializer.Serialize<T>(obj, null, default);
        }
        /// <summary>
        /// Serializes the specified object into a byte array.
        /// If the provided object is null, null is returned.
        /// </summary>
        public static byte[] Serialize(Type type, object obj) 
        {
            if (obj == null) return null;

            return MessagePackSerializer.Serialize(type, obj, null, default);
        }

        /// <summary>
        /// Deserializes the specified serializedObject.
        /// If the specified array is null, null is returned.
        /// </summary>
        public static T Deserialize<T>(byte[] serializedObject) where T :class
        {
            return (T)Deserialize(typeof(T), serializedObject);
        }
        /// <summary>
        /// Deserializes the specified serializedObject.
        /// If the specified array is null, null is returned.
        /// </summary>
        public static object Deserialize(Type type, byte[] serializedObject)
        {
            // An empty array is also treated as no object and returns null.
            if (serializedObject == null || serializedObject.Length == 0) return null;

            return MessagePackSerializer.Deserialize(type, serializedObject, null, default);
        }
        /// <summary>
        /// Deep copy by round trip. Only serialized members survive, and null stays null.
        /// </summary>
        public static T Clone<T>(T obj) where T : class
        {
            return Deserialize<T>(Serialize(obj));
        }

    }
}
