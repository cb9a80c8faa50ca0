/*
 * Static JSON helper that converts between objects and ASCII-encoded Newtonsoft.Json bytes, using
 * default settings in both directions.
 */
using Newtonsoft.Json;
using System.Text;

namespace Entities.Persistence.Serializer
{
    public static class JsonSerializer
    {
        public static byte[] Serialize(object obj) 
        {
            string json = JsonConvert.SerializeObject(obj);
            return Encoding.ASCII.GetBytes(json);
        }
        public static T Deserialize<T>(byte[] data) 
        {
            return JsonConvert.DeserializeObject<T>(Encoding.ASCII.GetString(data));
        }
    }
}
