/*
 * Parses custom-scheme URLs into a command plus its query parameters. TryParse checks the URL's
 * scheme and host against the given auth environment, then looks up the path in a table of command
 * parsers. The matching parser validates the required parameters and builds the instance through
 * the private constructor. The instance exposes the parameters through typed properties and a
 * general lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flurl;
using JalvorixTeams.models.auth;

namespace StudioRuntimes.Utilities
{
    public class DeepLinkInfo
    {
        private readonly Dictionary<string, string> _parameters;
        private const string HOST_FORMAT = "studio{0}.vendor.example";
        private const string BASE_SCHEME = "rkkstudio";

        /// <summary>
        /// Maps each URL path to the parser that builds its DeepLinkInfo. Both the versioned and
        /// the unversioned path produce the same "open-scene" command. Path matching is exact and
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Func<Url, Dictionary<string, string>, DeepLinkInfo>> s_commandParsers = new()
        {
            {"/open-scene", ParseOpenSceneCommand},
            {"/open-scene/v1", ParseOpenSceneCommand}
        };

        public string Command { get; }
        public string UserId => GetValueOrDefault("userid");
        public string TeamId => GetValueOrDefault("teamid");
        public string ProjectId => GetValueOrDefault("projectid");
        public string SceneId => GetValueOrDefault("sceneid");

        /// <summary>
        /// Lookup is case-sensitive because the dictionary uses the default string comparer, so
        /// "UserId" would not match "userid".
        /// </summary>
        public string GetValueOrDefault(string key, string defaultValue = null)
        {
            return _parameters.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static bool TryParse(AuthEnvironment environment, string input, out DeepLinkInfo info)
        {
            info = null;

            if (!Url.IsValid(input))
                return false;

            var deepLinkUrl = Url.Parse(input);

            if (deepLinkUrl.IsRelative)
                return false;

            if (deepLinkUrl.Scheme != GetScheme(environment))
                return false;

            // The scheme must belong to the given environment, but the host may be either that
            // environment's host or the V1 host. V1 falls to the default case, so its host is
            // HOST_FORMAT with an empty suffix.
            if (deepLinkUrl.Host != GetHost(environment) && deepLinkUrl.Host != GetHost(AuthEnvironment.STUDIO_AUTH_V1))
                return false;

            // A query parameter name that appears twice makes ToDictionary throw, instead of
            // TryParse returning false.
            var queryParameters = deepLinkUrl.QueryParams.ToDictionary(x => x.Name, x => (string) x.Value);

            // An unknown path leaves info null, and a parser can also return null when required
            // parameters are missing; both cases make TryParse return false.
            if (s_commandParsers.ContainsKey(deepLinkUrl.Path))
                info = s_commandParsers[deepLinkUrl.Path](deepLinkUrl, queryParameters);

            return info != null;
        }

        private DeepLinkInfo(string command, Dictionary<string, string> parameters)
        {
            Command = command;
            _parameters = parameters;
        }

        /// <summary>
        /// Every environment not listed here, including V1, shares the base scheme.
        /// </summary>
        private static string GetScheme(AuthEnvironment environment)
        {
            return environment switch
            {
                AuthEnvironment.STUDIO_AUTH_V2_DEV => "rkkstudiodev",
                AuthEnvironment.STUDIO_AUTH_V2_DEV_REL => "rkkstudiodevrel",
                AuthEnvironment.STUDIO_AUTH_V2_STG => "rkkstudiostg",
                _ => BASE_SCHEME
            };
        }

        private static string GetHost(AuthEnvironment environment)
        {
            return environment switch
            {
                AuthEnvironment.STUDIO_AUTH_V2_DEV => string.Format(HOST_FORMAT, "dev"),
                AuthEnvironment.STUDIO_AUTH_V2_DEV_REL => string.Format(HOST_FORMAT, "devrel"),
                AuthEnvironment.STUDIO_AUTH_V2_STG => string.Format(HOST_FORMAT, "stg"),
                _ => string.Format(HOST_FORMAT, "")
            };
        }

        /// <summary>
        /// All four ids must be present as keys; any extra parameters are kept and can be read
        /// through GetValueOrDefault.
        /// </summary>
        private static DeepLinkInfo ParseOpenSceneCommand(Url url, Dictionary<string, string> parameters)
        {
            if (!parameters.ContainsKey("userid") || !parameters.ContainsKey("teamid") || !parameters.ContainsKey("projectid") || !parameters.ContainsKey("sceneid"))
                return null;

            return new DeepLinkInfo("open-scene", parameters);
        }
    }
}
