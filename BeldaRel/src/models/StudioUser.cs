using System;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using JalvorixTeams.models.ValueObjects;
using Newtonsoft.Json;

namespace BeldaRel.models
{
    /// <summary>
    /// A member of a team as the Studio shows it: the signed-in user or a team member, with the
    /// role held in the selected team and the avatar once it is loaded. Team members are stored
    /// between runs as JSON.
    /// </summary>
    public class StudioUser
    {
        public UserId userId { get; private set; }
        public string email { get; private set; }
        public string firstName { get; private set; }
        public RmpUserRole role { get; set; }
        public byte[] avatar { get; private set; }

        public bool isAdmin => role == RmpUserRole.ADMIN;

        /// <summary>The name shown for the user: the first name, or the e-mail when there is none.</summary>
        [JsonIgnore]
        public string displayName => HasName() ? firstName : email;

        [JsonConstructor]
        private StudioUser()
        {
        }

        /// <summary>
        /// A team member as the team listing gives it; a role the Studio does not know counts as a
        /// plain member.
        /// </summary>
        public StudioUser(RmpUser rmpUser)
        {
            userId = rmpUser.user_id;
            email = rmpUser.email;
            role = Enum.TryParse(rmpUser.role, true, out RmpUserRole parsedRole) ? parsedRole : RmpUserRole.MEMBER;
        }

        /// <summary>
        /// The signed-in user; the session carries no role, so it is a plain member until the team
        /// data sets it.
        /// </summary>
        public StudioUser(UserSession userSession)
        {
            userId = userSession.userId;
            email = userSession.email;
            firstName = userSession.givenName;
            role = RmpUserRole.MEMBER;
        }

        public bool HasName()
        {
            return !string.IsNullOrWhiteSpace(firstName);
        }

        public void UpdateAvatar(byte[] avatar)
        {
            this.avatar = avatar;
        }
    }
}
