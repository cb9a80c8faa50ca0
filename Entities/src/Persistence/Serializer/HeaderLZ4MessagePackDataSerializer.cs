/*
 * Wraps the LZ4-compressed MessagePack format in a four-byte version header. Serialize prepends
 * the bytes of the version constant, and Deserialize reads the first four bytes as a uint, throws
 * for versions below the constant, strips the header and passes the rest to the base class.
 */
using System;
using System.Text;

namespace Entities.Persistence.Serializer
{
	public class HeaderLZ4MessagePackDataSerializer : LZ4MessagePackDataSerializer
	{
		private const int HEADER_BYTE_LENGTH = 4;
		private const uint SERIALIZATION_VERSION = 1;
		public override T Deserialize<T> (byte[] data)
		{
			return (T)Deserialize (typeof(T), data);
		}

		public override object Deserialize (Type type, byte[] data)
		{
			var headerData = new byte[HEADER_BYTE_LENGTH];
			Array.Copy(data, headerData, headerData.Length);

			// BitConverter uses machine byte order, matching the order CreateHeader writes on the
			// same architecture.
			uint serVersion = BitConverter.ToUInt32(headerData, 0);
			if (serVersion < SERIALIZATION_VERSION)
			{
				//perform backwards compatibility
				throw new Exception("Needs backwards compatibility implementation");
			}

			// For a 10-byte input, the 6 bytes after the header go to the base deserializer.
			var newData = new byte[data.Length - headerData.Length];
			Array.Copy(data,HEADER_BYTE_LENGTH,newData,0,newData.Length);

			return base.Deserialize (type, newData);
		}

		public override byte[] Serialize<T> (T obj)
		{
			return Serialize (typeof(T), obj);
		}

		public override byte[] Serialize (Type type, object obj)
		{
			var serializedObject = base.Serialize (type, obj);
			var header = CreateHeader ();

			var newArray = new byte[header.Length + serializedObject.Length];
			//Adding header at the front
			Array.Copy (header, 0, newArray, 0, header.Length);
			//Adding objectdata to body
			Array.Copy(serializedObject,0,newArray,header.Length, serializedObject.Length);
			return newArray;
		}

		static byte[] CreateHeader ()
		{
			return BitConverter.GetBytes (SERIALIZATION_VERSION);
		}
	}
}
