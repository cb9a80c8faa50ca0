/*
 * Carries an IPAddress through MessagePack as its string form only: setting IPAddress refreshes
 * the string, and after unpacking Deserialize must be called to parse it back, which leaves the
 * address untouched when the string is blank.
 */
using MessagePack;
using System.Net;

namespace Entities.Connection
{
	[MessagePackObject()]
	public class SerializableIPAddress
	{
		[IgnoreMember]
		private IPAddress _containedIPAddress;
		[IgnoreMember]
		public IPAddress IPAddress
		{
			get => _containedIPAddress; 
			set
			{
				_containedIPAddress = value;
				_serializableStringIPAddress = _containedIPAddress?.ToString();
			} 
		}

		[Key("serializableStringIPAddress")]
		private string _serializableStringIPAddress = "";

		public void Deserialize()
		{
			if (!string.IsNullOrWhiteSpace(_serializableStringIPAddress))
			{
				_containedIPAddress = IPAddress.Parse(_serializableStringIPAddress);
			}
		}
	}
}
