using JalvorixTeams.models.ValueObjects;
using System;

namespace StudioRuntimes.Managers
{
    /// <summary>
    /// Tracks the single active scene and raises load and unload events.
    /// </summary>
    public interface ISceneManager : IDisposable
    {
        event EventHandler<IStudioScene> onSceneLoaded;
        /// <summary>
        /// The unload event passes a string, not the IStudioScene that the load event passes.
        /// </summary>
        event EventHandler<string> onSceneUnloaded;

        SceneId activeSceneId { get; }

        /// <summary>
        /// Both getters return the same active scene, one typed as the concrete class and one as
        /// the interface.
        /// </summary>
        StudioScene GetActiveStudioScene();
        IStudioScene GetActiveIStudioScene();


        /// <summary>
        /// If the SceneId is located on a different role, use GetStudioScene instead!
        /// </summary>
        /// <param name="sceneId">The Scene ID</param>
        StudioScene GetSceneFromId(SceneId sceneId);
    }
}
