/*
 * Adds LZ4 compression around MessagePack: serialization packs the base class's bytes with
 * LZ4Pickler.Pickle, and deserialization unpickles before handing the bytes to the base class.
 */
using K4os.Compression.LZ4;
using System;

namespace Entities.Persistence.Serializer
{
	public class LZ4MessagePackDataSerializer : MessagePackDataSerializer
	{

        /// <summary>
        /// Static helper exposing only the decompression step, without MessagePack decoding.
        /// </summary>
        public static byte[] Unpickle(byte[] data)
        {
            return LZ4Pickler.Unpickle(data);
        }
		public override object Deserialize (Type type, byte[] data)
		{
			var unpickledData = LZ4Pickler.Unpickle (data);
			return base.Deserialize (type, unpickledData);
		}

		public override T Deserialize<T> (byte[] data)
		{
			return (T)Deserialize (typeof (T), data);
		}


		public override byte[] Serialize<T> (T obj)
		{
			var bytes = base.Serialize (obj);
			return LZ4Pickler.Pickle (bytes);
		}

		public override byte[] Serialize (Type type, object obj)
		{
			var bytes = base.Serialize (type, obj);
			return LZ4Pickler.Pickle (bytes);
		}
	}
}
