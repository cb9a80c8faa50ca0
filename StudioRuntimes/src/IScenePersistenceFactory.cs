/*
 * Declares an asynchronous factory that builds scene persistence from team, project and scene
 * identifiers.
 */
using System.Threading.Tasks;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.FileAPI.Scene.Persistence;

namespace StudioRuntimes
{
    public interface IScenePersistenceFactory
    {
        Task<IScenePersistence> Create(TeamId teamId, ProjectId projectId, SceneId sceneId);
    }
}
