/*
 * Signals a missing resource identified by id and type. For type "clip" and id "42" the message
 * reads "RmpResource of type: clip with id: 42 not found."
 */
using System;

namespace StudioRuntimes.Exceptions
{
	public class RmpResourceNotFoundException : Exception
	{
		public RmpResourceNotFoundException()
		{
		}

		public RmpResourceNotFoundException(string id, string type) : base(GetMessage(id, type))
		{
		}

		public RmpResourceNotFoundException(string id, string type, Exception innerException) : base(GetMessage(id, type), innerException)
		{
		}

		private static string GetMessage(string id, string type)
		{
			return "RmpResource of type: " + type + " with id: " + id + " not found.";
		}
	}
}
