/*
 * Adapts the static JSON helper to the data-serializer interface; the Type argument of Serialize
 * is ignored, and the non-generic Deserialize repeats the ASCII decoding itself to pass the
 * runtime type.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace Entities.Persistence.Serializer
{
    public class NewtonsoftJsonSerializer : IDataSerializer
    {
        public byte[] Serialize<T>(T obj) where T : class
        {
          return JsonSerializer.Serialize(obj);
        }

        public byte[] Serialize(Type type, object obj) 
        {
            return JsonSerializer.Serialize(obj);
        }

        public T Deserialize<T>(byte[] data) where T : class
        {
            return JsonSerializer.Deserialize<T>(data);
        }

        public object Deserialize(Type type, byte[] data)
        {
            return JsonConvert.DeserializeObject(Encoding.ASCII.GetString(data), type);
        }
    }

}
