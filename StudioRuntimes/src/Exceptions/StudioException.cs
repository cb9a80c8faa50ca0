/*
 * StudioException is the base for scene and entitlement errors. A single catch on StudioException
 * handles both, and each type carries an optional inner exception.
 */
using System;

namespace StudioRuntimes.Exceptions
{
	public class StudioException : Exception
	{
		public StudioException(string message) : base(message)
		{
		}

		public StudioException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class StudioSceneException : StudioException
	{
		public StudioSceneException(string message) : base(message)
		{
		}

		public StudioSceneException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class EntitlementAccessViolationException : StudioException
	{
		public EntitlementAccessViolationException(string message) : base(message)
		{
		}

		public EntitlementAccessViolationException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
