/*
 * Declares an asynchronous factory that builds dashboard persistence for a given team.
 */
using System.Threading.Tasks;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.FileAPI.Dashboard.Persistence;

namespace StudioRuntimes
{
    public interface IDashboardPersistenceFactory
    {
        Task<IDashboardPersistence> Create(TeamId teamId);
    }
}
