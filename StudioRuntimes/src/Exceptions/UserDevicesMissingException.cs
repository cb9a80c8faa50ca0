/*
 * Signals that the user's devices are missing, with optional message and inner exception.
 */
using System;

namespace StudioRuntimes.Exceptions
{
	public class UserDevicesMissingException : Exception
	{
		public UserDevicesMissingException()
		{
		}

		public UserDevicesMissingException(string message) : base(message)
		{
		}

		public UserDevicesMissingException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
