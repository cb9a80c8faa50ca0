/*
 * Stores the user session and avatar. It loads, saves and deletes the session, saves avatar bytes
 * and the user role, and exposes the current session and avatar.
 */
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using System.Threading.Tasks;

namespace StudioRuntimes.Login.Persistence
{
    public interface ILoginPersistence
    {
        UserSession userSession { get; }
        byte[] userAvatar { get; }

        Task DeleteUserSession();
        Task LoadUserSession();
        Task SaveUserSession(UserSession userSession);
        Task SaveUserAvatar(byte[] buffer);
        Task SetUserRole(RmpUserRole userRole);
    }
}
