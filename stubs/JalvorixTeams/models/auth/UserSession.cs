// Stand-in for the cloud client library's UserSession (the library is not in this repository): the
// tokens and profile of a signed-in user, as stored between runs.
using JalvorixTeams.models.ValueObjects;

namespace JalvorixTeams.models.auth
{
    public class UserSession
    {
        public UserId userId { get; set; }
        public string email { get; set; }
        public string givenName { get; set; }
        public string familyName { get; set; }
        public ConsentState analyticsConsent { get; set; }
        public string accessToken { get; set; }
        public string idToken { get; set; }
        public string refreshToken { get; set; }

        /// <summary>Unix time in seconds.</summary>
        public long expirationTime { get; set; }

        /// <summary>Unix time in seconds.</summary>
        public long refreshExpirationTime { get; set; }

        /// <summary>The team the user last worked in.</summary>
        public string storedTeamId { get; set; }
    }

    /// <summary>Whether the user agreed to send usage analytics.</summary>
    public enum ConsentState
    {
        UNKNOWN,
        ACCEPTED,
    }
}
