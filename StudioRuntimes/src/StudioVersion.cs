/*
 * Fetches the studio version manifest for an environment and platform from the URL built for them,
 * and deserializes it into StudioVersionManifest; GetLatestVersion returns only its latestVersion.
 * Any failure is rethrown as a StudioVersionException whose message starts with the kind of error.
 */
using System;
using System.Threading.Tasks;
using Flurl.Http;
using Newtonsoft.Json;
using JalvorixTeams;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;

namespace StudioRuntimes {
    public static class StudioVersion {
        public static async Task<Version> GetLatestVersion(AuthEnvironment env, RmpUserPlatform platform) {
            var studioVersionManifest = await GetStudioVersionManifest(env, platform);
            return studioVersionManifest.LatestVersion;
        }

        public static async Task<StudioVersionManifest> GetStudioVersionManifest(AuthEnvironment env, RmpUserPlatform platform) {
            var url = JalvorixUrls.GetStudioVersionUrl(env, platform);
            // The catch clauses are tried in order. Flurl HTTP failures become HttpError, Json.NET
            // failures become JsonError and anything else becomes UnknownError, so a message
            // reads, for example, "HttpError: " followed by the original text.
            try {
                var manifest = await url.GetStringAsync();
                return JsonConvert.DeserializeObject<StudioVersionManifest>(manifest);
            }
            catch (FlurlHttpException e) {
                throw new StudioVersionException(StudioVersionExceptionType.HttpError, e.Message);
            }
            catch (JsonException e) {
                throw new StudioVersionException(StudioVersionExceptionType.JsonError, e.Message);
            }
            catch (Exception e) {
                throw new StudioVersionException(StudioVersionExceptionType.UnknownError, e.Message);
            }
        }
    }

    /// <summary>
    /// If the JSON has no latestVersion, LatestVersion stays null and GetLatestVersion passes that
    /// null on.
    /// </summary>
    public struct StudioVersionManifest {
        [JsonProperty("latestVersion")]
        public Version LatestVersion { get; set; }

        [JsonProperty("minimumAvailableVersion")]
        public Version MinimumAvailableVersion { get; set; }

        [JsonProperty("allAvailableVersions")]
        public StudioVersionDefinition[] AllAvailableVersions { get; set; }
    }

    public struct StudioVersionDefinition {
        [JsonProperty("version")]
        public Version Version { get; set; }

        /// <summary>
        /// The release type arrives as a raw number, and nothing here maps it to a named value.
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("changelog")]
        public string Changelog { get; set; }
    }

    public class StudioVersionException : Exception {
        public StudioVersionException(StudioVersionExceptionType type, string message) : base($"{type}: {message}") { }
    }
}
