// Stand-in for the cloud client library's JalvorixUrls (the library is not in this repository): the
// addresses of the maker's web pages and of the Studio's version manifest. No cloud service or web
// site is part of this build, so asking for an address fails as a request would with no connection.
using System.Runtime.CompilerServices;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;

namespace JalvorixTeams
{
    public class JalvorixUrls
    {
        private readonly AuthEnvironment _environment;

        public JalvorixUrls(AuthEnvironment environment)
        {
            _environment = environment;
        }

        public static string GetStudioVersionUrl(AuthEnvironment environment, RmpUserPlatform platform) => throw Offline();

        public string GetJalvorixIdUrl() => throw Offline();
        public string GetJalvorixSettingsUrl() => throw Offline();
        public string GetCreateTeamUrl() => throw Offline();
        public string GetTeamUrl(int teamIndex) => throw Offline();
        public string GetTeamAdminDashboardUrl(int teamIndex) => throw Offline();

        private static ApiException Offline([CallerMemberName] string request = null) => ApiException.Offline(request);
    }
}
