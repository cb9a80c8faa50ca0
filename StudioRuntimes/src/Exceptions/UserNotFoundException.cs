/*
 * Signals that a user lookup failed, with the user id placed in the message.
 */
using System;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.Exceptions
{
	public class UserNotFoundException : Exception
	{
		public UserNotFoundException()
		{
		}

		public UserNotFoundException(UserId userId) : base(GetMessage(userId))
		{
		}

		public UserNotFoundException(UserId userId, Exception innerException) : base(GetMessage(userId), innerException)
		{
		}

		private static string GetMessage(UserId userId)
		{
			// A null userId leaves the id blank: "User with id:  not found."
			return "User with id: " + userId?.Value + " not found.";
		}
	}
}
