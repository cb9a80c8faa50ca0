/*
 * Default-filled record of persisted login state: the role starts as ADMIN, the session as an
 * empty UserSession and the avatar as null, and only this assembly can set them.
 */
using JalvorixTeams.models;
using JalvorixTeams.models.auth;

namespace StudioRuntimes.Login.Persistence
{
    public class LoginPersistenceData
    {
        public RmpUserRole UserRole { get; internal set; } = RmpUserRole.ADMIN;
        public byte[] userAvatar { get; internal set; }
        public UserSession userSession { get; internal set; } = new UserSession();
    }
}
