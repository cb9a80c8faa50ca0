/*
 * Exceptions raised when a scene cannot be opened, either for a team id mismatch or for a scene id
 * missing from projectScenes.
 */
using System;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.Exceptions
{
	public class OpenSceneException : Exception
	{
		/// <summary>
		/// The protected constructor means only the subclasses can be created directly.
		/// </summary>
		protected OpenSceneException(string message, Exception innerException = null) : base(message, innerException)
		{
		}
	}

	public class TeamMismatchException : OpenSceneException
	{
		public TeamMismatchException(TeamId expected, TeamId actual)
			: base($"Invalid team id provided: {actual}. Expected: {expected}")
		{
		}
	}

	public class SceneNotFoundException : OpenSceneException
	{
		public SceneNotFoundException(SceneId sceneId)
			: base($"Scene with id '{sceneId}' does not exist in projectScenes.")
		{
		}
	}
}
