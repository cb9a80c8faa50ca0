/*
 * Turns objects into UTF-8 JSON bytes and back with Newtonsoft.Json, optionally using a contract
 * resolver that lets properties with non-public setters be filled on deserialization. The
 * constructor picks the deserialize delegate once, so the resolver choice applies to every
 * byte-based Deserialize call, while ToJsonString and FromJsonString always use default settings
 * and default formatting.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace Entities.Persistence.Serializer
{
    /// <summary>
	/// Needed by newtonsofts json serializer to correctly serialize lowercase setters.
	/// -> public float x {get; private set;} as x property.
	/// https://stackoverflow.com/questions/25950930/make-newtonsoft-not-skip-deserializing-private-setters
	/// </summary>
    public class PrivateResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);

            // Only properties Newtonsoft marked unwritable are reconsidered; a non-public setter
            // found by reflection makes them writable, and fields or setter-less properties stay
            // as they were.
            if (!prop.Writable)
            {
                var property = member as PropertyInfo;
                var hasPrivateSetter = property?.GetSetMethod(true) != null;
                prop.Writable = hasPrivateSetter;
            }

            return prop;
        }
    }
    public class JsonDataSerializer : IDataSerializer
	{
		/// <summary>
		/// Shared static settings, so one resolver instance serves all serializers built with
		/// usePrivateResolver.
		/// </summary>
		public static readonly JsonSerializerSettings privateResolverSettings = new JsonSerializerSettings { ContractResolver = new PrivateResolver() };

		readonly Func<Type,string,object> _deserializeObjectFunc;
		readonly Formatting _jsonFormatting;

		public JsonDataSerializer(Formatting jsonFormatting = Formatting.None, bool usePrivateResolver = false)
		{
			_jsonFormatting = jsonFormatting;

			if (usePrivateResolver)
			{
				_deserializeObjectFunc = (type, json) => JsonConvert.DeserializeObject(json, type, privateResolverSettings);
			}
			else
			{
				_deserializeObjectFunc = (type, json) => JsonConvert.DeserializeObject(json, type);
			}
		}

		public string ToJsonString<T>(T obj) where T : class
		{
			return JsonConvert.SerializeObject(obj);
		}

		public T FromJsonString<T>(string json) where T : class
		{
			return JsonConvert.DeserializeObject<T>(json);
		}

		public byte[] Serialize<T>(T obj) where T : class
		{
			var json = JsonConvert.SerializeObject(obj, _jsonFormatting);
			return Encoding.UTF8.GetBytes(json);
		}

		public byte[] Serialize(Type type, object obj) 
		{
			// The type argument is ignored; serialization goes through the generic overload with
			// obj typed as object.
			return Serialize(obj);
		}

		public T Deserialize<T>(byte[] data) where T : class
		{
			//Little casting issue that is just side effect of new method structure
			return Deserialize(typeof(T), data) as T;
		}

		public object Deserialize(Type type, byte[] data)
		{
			var json = Encoding.UTF8.GetString(data);
			return _deserializeObjectFunc(type, json);
		}
	}
}
