/*
 * Declares serializing to and deserializing from bytes, by runtime Type or by generic class type.
 */
using System;

namespace Entities.Persistence.Serializer
{
    public interface IDataSerializer
    {
        byte[] Serialize(Type type, object obj);
        byte[] Serialize<T>(T obj) where T : class;
        T Deserialize<T>(byte[] data) where T : class;
        object Deserialize(Type type, byte[] data);
    }
}
