/*
 * Login persistence that keeps nothing: each method completes at once without storing or reading
 * anything, userSession is a new empty UserSession, and userAvatar stays null.
 */
using System.Threading.Tasks;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;

namespace StudioRuntimes.Login.Persistence
{
    public class NoLoginPersistence : ILoginPersistence
    {
        /// <summary>
        /// The same UserSession instance is returned on every access, so changes made to it through
        /// the getter last for this object's lifetime.
        /// </summary>
        public UserSession userSession { get; } = new UserSession();
        public byte[] userAvatar { get; }

        public Task LoadUserSession()
        {
            return Task.CompletedTask;
        }

        public Task SaveUserSession(UserSession userSession)
        {
            return Task.CompletedTask;
        }

        public Task SaveUserAvatar(byte[] buffer)
        {
            return Task.CompletedTask;
        }

        public Task SetUserRole(RmpUserRole userRole)
        {
            return Task.CompletedTask;
        }

        public Task DeleteUserSession()
        {
            return Task.CompletedTask;
        }

    }
}
