/*
 * Checks a remote version manifest for a newer studio build, downloads its installer and launches
 * it. The constructor fixes a base URL from the environment and platform. GetVersionInfoAsync
 * reads the manifest under that URL and stores LatestVersionInfo, which NewVersionAvailable
 * compares against the running version. DownloadInstallerAsync streams the installer into the temp
 * folder through a ".part" file and reuses or verifies it by MD5 checksum; StartInstallation then
 * runs it. Network calls go through INetworkClient, which a caller may supply or leave to a
 * default client built on Flurl.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using Flurl.Http;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Jalvorix.Configuration;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using EntityMathematics;

namespace StudioRuntimes {
    public class StudioUpdater : IDisposable {
        private const string APPLICATION_NAME = "Jalvorix Studio";
        private const string VERSION_MANIFEST_FILE = "version_manifest_v2.json";
        private const string BASE_STUDIO_URL = "https://cdn.updates.example";

        /// <summary>
        /// Lets callers replace the HTTP layer: GetStringAsync fetches the manifest and GetAsync
        /// streams the installer.
        /// </summary>
        public interface INetworkClient : IDisposable {
            Task<string> GetStringAsync(string url);
            Task<HttpResponseMessage> GetAsync(string url, HttpCompletionOption completionOption, CancellationToken token = default);
        }

        public readonly Version StudioCurrentVersion;
        public IVersionInfo LatestVersionInfo { get; private set; }

        /// <summary>
        /// Stays false until GetVersionInfoAsync has stored a result. The no-version path returns
        /// without storing anything, so an earlier result, or null, remains.
        /// </summary>
        public bool NewVersionAvailable => LatestVersionInfo != null && LatestVersionInfo.Version > StudioCurrentVersion;

        private readonly RmpUserPlatform _platform;
        private readonly INetworkClient _networkClient;
        private readonly bool _skipDownloadIfFileExists;
        private readonly string _baseUrl;
        /// <summary>
        /// True only when the constructor created the client itself, so Dispose never disposes a
        /// client the caller passed in.
        /// </summary>
        private readonly bool _networkClientOwned;
        private readonly string _shortEnvName;

        /// <param name="settings">
        /// Settings used to customize the updater with the following options:
        /// - EnvironmentSegment: url segment for the environment to use (where available versions are stored)
        /// </param>
        public StudioUpdater([NotNull] ISettings settings, Version studioCurrentVersion, RmpUserPlatform platform, AuthEnvironment environment, INetworkClient networkClient = null) {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            StudioCurrentVersion = studioCurrentVersion ?? throw new ArgumentNullException(nameof(studioCurrentVersion));

            _networkClientOwned = networkClient == null;
            _networkClient = networkClient ?? new DefaultNetworkClient();
            _platform = platform;
            _skipDownloadIfFileExists = settings.GetValue("StudioUpdater:SkipDownloadIfFileExists", true);

            // The default segment comes from the environment (Release gives "release"), and the
            // setting can override it. GetEnvironmentSegment runs even when the setting exists, so
            // an unknown environment throws either way. With Win, the base URL becomes
            // BASE_STUDIO_URL + "/release/" + APPLICATION_NAME + "/Win".
            string environmentSegment = settings.GetValue("StudioUpdater:EnvironmentSegment", GetEnvironmentSegment(environment));
            // GetStudioPlatformSegment throws for any platform other than Win and Mac, so every
            // constructed updater has one of those two.
            _baseUrl = $"{BASE_STUDIO_URL}/{environmentSegment}/{APPLICATION_NAME}/{GetStudioPlatformSegment(_platform)}";
            _shortEnvName = GetEnvironmentShortName(environment);
        }

        public void Dispose() {
            if (_networkClientOwned) _networkClient.Dispose(); 
        }

        public async Task<IVersionInfo> GetVersionInfoAsync() {
            var versionManifestUrl = _baseUrl + "/" + VERSION_MANIFEST_FILE;
            var manifestJson = await _networkClient.GetStringAsync(versionManifestUrl);
            var versionManifest = JsonConvert.DeserializeObject<VersionManifest>(manifestJson);

            // Picks the entry whose Version equals the manifest's latestVersion. The result is
            // null when the list is missing or nothing matches; SingleOrDefault throws if two
            // entries share that version.
            var latestVersionManifest = versionManifest.GetLatestVersionManifest();
            if (latestVersionManifest?.Version == null) {
                return VersionInfo.NoVersion;
            }

            // Go through all the versions after the current one and fetch any mandatory updates for the device
            var mandatoryManifest = versionManifest.AvailableVersions?.Any(x => x.Version > StudioCurrentVersion && x.UpdateType == UpdateType.MANDATORY) == true ? UpdateType.MANDATORY : latestVersionManifest.UpdateType;

            LatestVersionInfo = new VersionInfo(latestVersionManifest, mandatoryManifest);
            return LatestVersionInfo;
        }

        public async Task<string> DownloadInstallerAsync(IVersionInfo versionInfo, IProgress<DownloadProgress> progress = null,
            CancellationToken token = default) {
            // Release has an empty short name, which gives "<name> v1.4.exe". Staging gives
            // "<name> Staging v1.4.exe" on Windows, with ".pkg" in place of ".exe" on Mac.
            var shortEnv = string.IsNullOrWhiteSpace(_shortEnvName) ? " " : $" {_shortEnvName} ";
            var fileName = GetFileName($"{APPLICATION_NAME}{shortEnv}v{versionInfo.Version}");
            string installerDownloadPath = Path.Combine(Path.GetTempPath(), fileName);
            // An existing file is reused only when SkipDownloadIfFileExists is on and there is no
            // checksum or the checksum matches. Otherwise a matching file is deleted, and a
            // mismatching one is left for the download below to replace.
            if (File.Exists(installerDownloadPath)) { // skip download if file already exists
                if (string.IsNullOrWhiteSpace(versionInfo.Checksum) || HasValidChecksum(installerDownloadPath, versionInfo.Checksum)) {
                    if (_skipDownloadIfFileExists)
                        return installerDownloadPath;
                    File.Delete(installerDownloadPath);
                }
            }

            // download file
            await DownloadFileAsync(versionInfo.DownloadUrl, installerDownloadPath, progress, token);
            // check checksum after download is complete
            if (!string.IsNullOrWhiteSpace(versionInfo.Checksum) && !HasValidChecksum(installerDownloadPath, versionInfo.Checksum)) {
                // The failed file stays at the path; on the next call its checksum fails again and
                // it is downloaded again.
                throw new Exception("Checksum verification failed");
            }
            return installerDownloadPath;
        }

        string GetFileName(string filenamePrefix) {
            switch (_platform) {
                case RmpUserPlatform.Win:
                    return filenamePrefix + ".exe";
                case RmpUserPlatform.Mac:
                    return filenamePrefix + ".pkg";
                default:
                    throw new NotSupportedException($"Platform: {_platform} not supported");
            }
        }

        /// <summary>
        /// The data is written to a ".part" file first, so the final path only ever receives a
        /// completed download; a failure or cancellation leaves the data under ".part". The using
        /// block closes the stream before the move. The old file is deleted first because File.Move
        /// refuses an existing destination by default, and File.Delete does nothing when no file
        /// exists.
        /// </summary>
        private async Task DownloadFileAsync(string url, string destinationPath, IProgress<DownloadProgress> progress, CancellationToken token = default) {
            var partialPath = destinationPath + ".part";
            await using (var destination = File.Create(partialPath)) {
                await DownloadDataAsync(url, destination, progress, token);
            }
            File.Delete(destinationPath);
            File.Move(partialPath, destinationPath);
        }

        /// <summary>
        /// Compares the MD5 string from HashComputer using ordinal, case-sensitive ==, so the
        /// manifest checksum must match the letter case of that output. Blank arguments throw
        /// ArgumentNullException, which is why callers test for a blank checksum first.
        /// </summary>
        private static bool HasValidChecksum([NotNull]string path, [NotNull]string checksum) {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException(nameof(path));
            if (string.IsNullOrWhiteSpace(checksum)) throw new ArgumentNullException(nameof(checksum));
            var fileChecksum = HashComputer.ComputeMD5String(path);
            return fileChecksum == checksum;
        }

        /// <summary>
        /// Start installation at provided path
        /// </summary>
        public void StartInstallation(string installerPath) {
            // Windows runs the installer file itself, and Mac hands it to the open command. The
            // ExecuteAsync tasks are not awaited, so the method returns without waiting for the
            // process.
            switch (_platform) {
                case RmpUserPlatform.Win:
                    Cli.Wrap(installerPath).ExecuteAsync();
                    break;
                case RmpUserPlatform.Mac:
                    Cli.Wrap("open").WithArguments(new[] { installerPath }).ExecuteAsync();
                    break;
                default:
                    throw new NotSupportedException($"Installation is not supported on {_platform}.");
            }
        }

        /// <summary>
        /// Download server data directly into a stream
        /// </summary>
        private async Task DownloadDataAsync(string requestUrl, Stream destination, IProgress<DownloadProgress> progress = null, CancellationToken cancellationToken = default) {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // into the destination rather than buffered in memory. A non-success status throws
            // before anything is written.
            using var response = await _networkClient.GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Null when the server sends no Content-Length; every progress report then carries a
            // null TotalLength.
            long? contentLength = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync();
            if (progress == null) {
                await source.CopyToAsync(destination, cancellationToken);
            }
            else {
                // Turns each cumulative byte count into a DownloadProgress. As a Progress<T>, it
                // runs the handler on the synchronization context captured when it was created, or
                // on the thread pool when there is none.
                var progressWrapper = new Progress<long>(bytesRead => {
                    progress.Report(new DownloadProgress {
                        BytesRead = bytesRead,
                        TotalLength = contentLength
                    });
                });
                await CopyToAsync(source, destination, 81920, progressWrapper, cancellationToken);
            }
        }

        /// <summary>
        /// Copy the all data from source to destination
        /// </summary>
        /// <param name="bufferSize">Bytes used a buffer size</param>
        private static async Task CopyToAsync(Stream source, Stream destination, int bufferSize, IProgress<long> progress = null, CancellationToken cancellationToken = default) {
            // A bufferSize of 0 passes this check, but the first read asks for zero bytes and gets
            // 0, so the loop ends with nothing copied.
            if (bufferSize < 0) throw new ArgumentOutOfRangeException(nameof(bufferSize));
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (!source.CanRead) throw new InvalidOperationException($"'{nameof(source)}' is not readable.");
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            if (!destination.CanWrite) throw new InvalidOperationException($"'{nameof(destination)}' is not writable.");

            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;

            // Reports the running total after each write. For 200,000 bytes with an 81,920-byte
            // buffer and full reads, progress sees 81920, 163840 and then 200000. Reads that
            // return fewer bytes only add more reports.
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0) {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;
                progress?.Report(totalBytesRead);
            }
        }

        /// <summary>
        /// Release maps to an empty string, so release installer names carry no environment tag;
        /// any unlisted value throws.
        /// </summary>
        private static string GetEnvironmentShortName(AuthEnvironment authEnvironment) {
            switch (authEnvironment) {
                case AuthEnvironment.Development:
                    return "Dev";
                case AuthEnvironment.DevelopmentRelease:
                    return "DevRelease";
                case AuthEnvironment.Staging:
                    return "Staging";
                case AuthEnvironment.Release:
                    return "";
                default:
                    throw new ArgumentOutOfRangeException(nameof(authEnvironment), authEnvironment, null);
            }
        }

        private static string GetEnvironmentSegment(AuthEnvironment authEnvironment) {
            switch (authEnvironment) {
                case AuthEnvironment.Development:
                    return "development";
                case AuthEnvironment.DevelopmentRelease:
                    return "development-release";
                case AuthEnvironment.Staging:
                    return "staging";
                case AuthEnvironment.Release:
                    return "release";
                default:
                    throw new ArgumentOutOfRangeException(nameof(authEnvironment), authEnvironment, null);
            }
        }

        private static string GetStudioPlatformSegment(RmpUserPlatform platform) {
            switch (platform) {
                case RmpUserPlatform.Win:
                    return "Win";
                case RmpUserPlatform.Mac:
                    return "Mac";
                default:
                    throw new ArgumentOutOfRangeException(nameof(platform), platform, null);
            }
        }

        /// <summary>
        /// Shape of the manifest JSON: latestVersion, minimumAvailableVersion and the
        /// allAvailableVersions list, matched by their JsonProperty names.
        /// </summary>
        internal class VersionManifest {
            [JsonProperty("latestVersion")]
            public Version LatestVersion { get; set; }

            [JsonProperty("minimumAvailableVersion")]
            public Version MinimumAvailableVersion { get; set; }

            [JsonProperty("allAvailableVersions")]
            public System.Collections.Generic.List<ApplicationVersionManifest> AvailableVersions { get; set; }

            /// <summary>
            /// Both lookups return null when the list is absent or has no match, and throw if
            /// several entries share the version.
            /// </summary>
            public ApplicationVersionManifest GetLatestVersionManifest() => AvailableVersions?.SingleOrDefault(x => x.Version == LatestVersion);
            public ApplicationVersionManifest GetVersionManifest(Version version) => AvailableVersions?.SingleOrDefault(x => x.Version == version);
        }

        /// <summary>
        /// One entry of allAvailableVersions. VersionInfo copies changelog into ReleaseNotesUrl,
        /// installer_url into DownloadUrl and installer_checksum into Checksum, and does not copy
        /// type or artifact_url.
        /// </summary>
        [UsedImplicitly]
        internal class ApplicationVersionManifest {
            [JsonProperty("version")]
            public Version Version { get; set; }

            [JsonProperty("type")]
            public ApplicationVersionType ReleaseType { get; set; }

            [JsonProperty("update_type")]
            public UpdateType UpdateType { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("image_url")]
            public string ImageUrl { get; set; }

            [JsonProperty("changelog")]
            public string Changelog { get; set; }

            [JsonProperty("artifact_url")]
            public string ArtifactUrl { get; set; }

            [JsonProperty("installer_url")]
            public string InstallerUrl { get; set; }

            [JsonProperty("installer_checksum")]
            public string InstallerChecksum { get; set; }
        }

        internal enum ApplicationVersionType {
            Alpha,
            Beta,
            Release
        }

        /// <summary>
        /// Calls Flurl's string extension methods directly; Dispose does nothing.
        /// </summary>
        private sealed class DefaultNetworkClient : INetworkClient {
            private readonly HttpClient _httpClient;

            public void Dispose() { }
            public Task<string> GetStringAsync(string url) => url.GetStringAsync();
            /// <summary>
            /// Returns the underlying HttpResponseMessage so DownloadDataAsync can read its headers
            /// and stream the body.
            /// </summary>
            public async Task<HttpResponseMessage> GetAsync(string url, HttpCompletionOption completionOption, CancellationToken token = default) {
                var response = await url.GetAsync(token, completionOption);
                return response.ResponseMessage;
            }
        }

        private sealed class VersionInfo : IVersionInfo {
            /// <summary>
            /// The placeholder returned when the manifest has no latest entry: default UpdateType,
            /// Version 0.0 and empty strings.
            /// </summary>
            public static readonly VersionInfo NoVersion = new VersionInfo();

            public UpdateType UpdateType { get; }
            public Version Version { get; } = new Version();
            public string Title { get; } = string.Empty;
            public string Description { get; } = string.Empty;
            public string ImageUrl { get; } = string.Empty;
            public string ReleaseNotesUrl { get; } = string.Empty;
            public string DownloadUrl { get; } = string.Empty;
            public string Checksum { get; } = string.Empty;

            public VersionInfo(ApplicationVersionManifest manifest) {
                UpdateType = manifest.UpdateType;
                Version = manifest.Version;
                Title = manifest.Title;
                Description = manifest.Description;
                ImageUrl = manifest.ImageUrl;
                ReleaseNotesUrl = manifest.Changelog;
                DownloadUrl = manifest.InstallerUrl;
                Checksum = manifest.InstallerChecksum;
            }

            /// <summary>
            /// Copies the same fields as the single-argument constructor, except that the update
            /// type comes from the caller; GetVersionInfoAsync uses this to pass the escalated
            /// MANDATORY type.
            /// </summary>
            public VersionInfo(ApplicationVersionManifest manifest, UpdateType updateType) {
                UpdateType = updateType;
                Version = manifest.Version;
                Title = manifest.Title;
                Description = manifest.Description;
                ImageUrl = manifest.ImageUrl;
                ReleaseNotesUrl = manifest.Changelog;
                DownloadUrl = manifest.InstallerUrl;
                Checksum = manifest.InstallerChecksum;
            }

            private VersionInfo() { }
        }
    }
}
