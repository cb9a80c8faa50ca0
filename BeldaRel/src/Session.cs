/*
 * Wraps one user's access to three remote API clients (teamApi, rmpApi and moLibApi), turning
 * plain ids and model objects into the input records those clients expect and passing their
 * results back. SetUserSession has to run first: it builds the clients with the session's access
 * token, and until then the client properties are null, so methods that use them without a null
 * check throw a NullReferenceException. The notifier and the asset downloader are created once in
 * the constructor and are handed the new clients or session through setters, while SubscribeAll
 * and UnsubscribeAll attach and detach event subscriptions. Uploads request an upload URL,
 * transfer the bytes and then create or confirm the server record. Downloads resolve a URL and
 * then read the file either into memory or into the local texture library. The state shared across
 * calls is the current session, the last user id and the default event properties string, which is
 * read each time the team client is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Helper.IO;
using Entities.Connection;
using Entities.Connection.SubscriptionTransport;
using Entities.Helper;
using Entities.Persistence.Serializer;
using Entities.Persistence.Texture;
using EntityTypes.Folders;
using BeldaRel.models;
using BeldaRel.ObjectPersistence;
using JalvorixTeams;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.auth;
using JalvorixTeams.models.inputs;
using JalvorixTeams.models.ValueObjects;
using JalvorixTeamsUtil;
using Serilog;

namespace BeldaRel
{
    public class Session : IDisposable
    {
        /// <summary>
        /// Static, so every Session instance shares it. DownloadAsset&lt;T&gt; deserializes every
        /// downloaded buffer with this serializer, so data read back through that path has to be in
        /// the format it reads.
        /// </summary>
        internal static IDataSerializer assetSerializer { get; private set; } = new HeaderLZ4MessagePackDataSerializer();

        //Simple properties
        public event EventHandler onUserSessionSet;

        /// <summary>
        /// Created once in the constructor and kept across user changes. Only its client references
        /// are swapped, through the Set*Api calls in SubscribeAll.
        /// </summary>
        public Notifier notifier { get; private set; }

        /// <summary>
        /// Fixed at construction and passed to every client that SetUserSession builds, so all
        /// three clients always target the same environment.
        /// </summary>
        public AuthEnvironment Environment { get; private set; }
        /// <summary>
        /// Null before the first SetUserSession and after SetUserSession(null). SubscribeAll passes
        /// this value straight to the device-limiting subscription.
        /// </summary>
        public UserId userId => _userSession?.userId;

        /// <summary>
        /// Null until the first SetUserSession, then replaced with a new instance on every call.
        /// After Dispose or UnsubscribeAll the property still refers to the disposed instance.
        /// </summary>
        public TeamApi teamApi { get; private set; }

        /// <summary>
        /// Follows the same lifecycle as teamApi. It is the only client whose cache SetUserSession
        /// invalidates on a user switch.
        /// </summary>
        public RmpApi rmpApi { get; private set; }

        /// <summary>
        /// Follows the same lifecycle as teamApi. The notifier gets it through SetMolibApi in
        /// SubscribeAll.
        /// </summary>
        public MotionLibraryApi moLibApi { get; private set; }

        public ISubscriptionTransport transport { get; private set; }

        /// <summary>
        /// Created once with a null session and updated through its own SetUserSession. Dispose
        /// disposes it after the clients have been torn down.
        /// </summary>
        public AssetDownloader assetDownloader { get; }

        private readonly TempPersistence _tempPersistence;

        /// <summary>
        /// Read only when a new TeamApi is constructed, so it has no effect on a client that
        /// already exists.
        /// </summary>
        private string _defaultEventProperties;
        private readonly ILogger _logger;
        private readonly LocalTextureLibrary _localTextureLibrary;
        /// <summary>
        /// Source of both userId and accessToken. Replacing it has no effect on the clients already
        /// built until SetUserSession rebuilds them.
        /// </summary>
        private UserSession _userSession;
        /// <summary>
        /// Null when no session is set. In that case each client rebuilt in SetUserSession gets a
        /// null header value.
        /// </summary>
        internal string accessToken => _userSession?.accessToken;
        /// <summary>
        /// Remembers the previous session's user id so SetUserSession can tell a real switch
        /// between two users from a first sign-in or a sign-out.
        /// </summary>
        private UserId _lastUserId;

        /// <summary>
        /// Sets up only the long-lived helpers. No API client exists until SetUserSession is
        /// called, so the constructor makes no network calls.
        /// </summary>
        public Session(ILogger logger,
                       LocalTextureLibrary localTextureLibrary,
                       TempPersistence tempPersistence,
                       AuthEnvironment environment = AuthEnvironment.Prod
            )
        {
            // ForContext<Session>() gives every log event from this class the Session source
            // context, and the asset downloader built below uses this same tagged logger.
            _logger = logger.ForContext<Session>();
            _localTextureLibrary = localTextureLibrary;
            this.Environment = environment;
            _tempPersistence = tempPersistence;
            // teamApi is still null at this point, so the notifier starts without a team client.
            // SubscribeAll later hands it the real one through SetTeamApi.
            notifier = new Notifier(logger, teamApi)
            {
                ReceiveOwnEvents = true
            };
            // _userSession is always null here. The downloader gets the real session later, when
            // SetUserSession calls assetDownloader.SetUserSession.
            assetDownloader = new AssetDownloader(_logger, _userSession);
        }

        /// <summary>
        /// A null userSession still rebuilds all three clients, with a null access token, and still
        /// raises onUserSessionSet. Traced cases: previous user A and new user B gives isUserChange
        /// true, A then A gives false, and no previous user then A gives false.
        /// </summary>
        public void SetUserSession(UserSession userSession)
        {
            // This counts as a user change only when both the previous user id and the new one are
            // non-null and they differ. The first sign-in and a sign-out never count.
            var isUserChange = _lastUserId != null && userSession?.userId != null && _lastUserId != userSession.userId;
            // A null session clears _lastUserId. So signing out and then back in as a different
            // user is not treated as a user change.
            _lastUserId                = userSession?.userId;
            _userSession               = userSession;

            // The downloader is updated before the clients are rebuilt, so it already has the new
            // session when onUserSessionSet subscribers run.
            assetDownloader.SetUserSession(userSession);

            // The old clients are disposed and replaced on every call, so any subscriptions held
            // by the previous clients stop. The notifier keeps using the old instances until
            // SubscribeAll runs SetTeamApi and the related setters again.
            teamApi?.Dispose();
            // _defaultEventProperties is captured here. Changing it with SetDefaultEventProperties
            // takes effect only after the next SetUserSession.
            teamApi = new TeamApi(_logger, environment: this.Environment, _defaultEventProperties);
            // The token header is set right after construction and before the event at the end of
            // this method, so no subscriber can observe a client without it.
            teamApi.SetCognitoHeader(accessToken);

            rmpApi?.Dispose();
            rmpApi = new RmpApi(_logger, environment: this.Environment);
            rmpApi.SetCognitoHeader(accessToken);
            // isUserChange was computed before _lastUserId was overwritten above. Reordering those
            // two steps would make the comparison always see the new id and never report a change.
            if (isUserChange)
            {
                // The user-level cache is invalidated only on a real user switch. Re-setting the
                // same user keeps it.
                rmpApi.InvalidateUserLevelCache();
            }

            // The motion library client is rebuilt in the same way as the other two, but it has no
            // cache-invalidation step on a user switch.
            moLibApi?.Dispose();
            moLibApi = new MotionLibraryApi(_logger, environment: this.Environment);
            moLibApi.SetCognitoHeader(accessToken);

            // Subscribers run after every client has been rebuilt with the new token.
            onUserSessionSet?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            // Unsubscribing also disposes the API clients. After Dispose, only a new
            // SetUserSession makes the session usable again.
            UnsubscribeAll();
            assetDownloader.Dispose();
        }

        /// <summary>
        /// Needs a prior SetUserSession. Without one, every setter passes a null client to the
        /// notifier and userId is null.
        /// </summary>
        public async Task SubscribeAll(TeamId teamId)
        {
            // Each notifier setter comes before its matching subscribe, so subscriptions go
            // through the current clients. A null teamId skips team events but is still passed to
            // the library subscription.
            notifier.SetTeamApi(teamApi);
            if (teamId != null)
            {
                notifier.SubscribeToTeamEvents(teamId);
            }

            notifier.SetRmpApi(rmpApi);
            // The device id is read from NetworkHelper.GetMostReliableMAC() on every call, so it
            // is recomputed on each subscribe rather than cached on the session.
            await notifier.SubscribeToDeviceLimitingEvents(userId: userId, deviceId: NetworkHelper.GetMostReliableMAC());

            notifier.SetMolibApi(moLibApi);
            // Awaited last, so the returned task completes only after both awaited subscriptions
            // have completed.
            await notifier.SubscribeToTeamLibraryEvents(teamId);
        }

        /// <summary>
        /// The ?. operators let this run before any session has been set, when all three clients
        /// are null. Notifier subscriptions are removed first, and then each client's own
        /// subscriptions are stopped before that client is disposed.
        /// </summary>
        public void UnsubscribeAll()
        {
            notifier.UnsubscribeToTeamEvents();
            notifier.UnsubscribeToDeviceLimitingEvents();
            notifier.UnsubscribeToMolibApiEvents();

            teamApi?.StopAllSubscriptions();
            // The property keeps referring to the disposed client. The next SetUserSession calls
            // Dispose on this same instance again before replacing it.
            teamApi?.Dispose();

            rmpApi?.StopAllSubscriptions();
            rmpApi?.Dispose();

            moLibApi?.StopAllSubscriptions();
            moLibApi?.Dispose();
        }

        /// <summary>
        /// Forwards to teamApi with no null check, so it throws a NullReferenceException before any
        /// session is set.
        /// </summary>
        public Task<RmpTeamAssetCount> GetTeamAssetCount(TeamId teamId)
        {
            return teamApi.GetTeamAssetsCount(teamId);
        }

        public async Task<byte[]> GenerateAvatarFromURL(string imageUrl)
        {
            // Any failure, including a blank URL, is logged and gives null instead of throwing.
            byte[] avatarByteArray = null;
            try
            {
                if (string.IsNullOrWhiteSpace(imageUrl))
                {
                    throw new InvalidDataException("Image URL is empty");
                }

                avatarByteArray = await assetDownloader.DownloadFileFromUrlAsync(imageUrl);
                // Avatars from the cdn-avatar host arrive base64-encoded and are decoded to raw
                // bytes. Other URLs are returned exactly as downloaded.
                if (imageUrl.Contains("https://cdn-avatar"))
                {
                    avatarByteArray = WebUtilities.DecodeBase64ByteArrayToByteArray(avatarByteArray);
                }
            }
            catch (Exception e)
            {
                // The URL is logged as a structured property. The exception is swallowed here, so
                // callers see only the null or partial result.
                _logger.Error(e, "Couldn't read avatar from {imageUrl}", imageUrl);
            }

            // If the download succeeds but the base64 decode throws, the assignment on the decode
            // line never happens, so the raw downloaded bytes are returned rather than null.
            return avatarByteArray;
        }

        /// <summary>
        /// If the user has no avatar record, the null image_url makes GenerateAvatarFromURL log and
        /// return null. An exception thrown by GetUserAvatar itself is not caught here and reaches
        /// the caller.
        /// </summary>
        public async Task<byte[]> GetCurrentUserAvatarByteArray()
        {
            var avatar = await teamApi.GetUserAvatar();
            return await GenerateAvatarFromURL(avatar?.image_url);
        }

        // User devices
        public async Task<List<RmpUserDevices>> ListUserDevices(TeamId teamId)
        {
            // Forwards to rmpApi with no null check, unlike RevokeDeviceAccess.
            return await rmpApi.ListUserDevices(teamId);
        }

        // Projects & Scenes
        public Task<List<RmpProject>> ListProjects(TeamId teamId, bool throwOnError = false)
        {
            // throwOnError is passed through unchanged and defaults to false, so the client's own
            // non-throwing error path is used unless the caller asks otherwise.
            return teamApi.ListProjects(teamId, throwOnError);
        }

        public Task<List<RmpProjectWithScenesDTO>> ListProjectsWithScenes(TeamId teamId)
        {
            return teamApi.ListProjectsWithScenes(teamId);
        }

        public Task<List<RmpScene>> ListProjectScenes(TeamId teamId, ProjectId projectId)
        {
            return teamApi.ListScenes(teamId, projectId);
        }

        /// <summary>
        /// GetSceneRmpAssetWithId calls this with the default throwOnError of false, which is why
        /// that lookup can receive a null list.
        /// </summary>
        public Task<List<RmpAsset>> ListSceneAssets(ProjectId projectId, SceneId sceneId, bool throwOnError = false)
        {
            return teamApi.ListAssets(projectId, sceneId, throwOnError);
        }

        public Task<List<RmpScene>> ListSampleScenes()
        {
            return teamApi.ListSampleScenes();
        }

        public Task<List<RmpAssetGroup>> ListAssetGroups(ProjectId project_id, SceneId scene_id, bool throwOnError = false)
        {
            return teamApi.ListAssetGroups(project_id, scene_id, throwOnError);
        }

        // Promo tiles
        public Task<List<RmpPromoTile>> ListPromoTiles(RmpPromoTileInput input)
        {
            return teamApi.ListPromoTiles(input);
        }

        /// <summary>
        /// Returns synchronously from the client. Unlike the methods around it, no await is
        /// involved.
        /// </summary>
        public string GetAssetThumbnailUrlForAsset(TeamId teamId, AssetId assetId)
        {
            return teamApi.GetThumbnailURLForAsset(teamId, assetId);
        }

        public string GetAssetPreviewUrlForAsset(TeamId teamId, AssetId assetId)
        {
            return teamApi.GetPreviewURLForAsset(teamId, assetId);
        }

        /// <summary>
        /// throwOnError defaults to false here too. DownloadAsset relies on that default and treats
        /// a null or empty URL as its signal to stop.
        /// </summary>
        public async Task<string> GetAssetUrl(RmpAssetUrlInput input, bool throwOnError = false)
        {
            return await teamApi.GetAssetUrl(input, throwOnError);
        }

        public void SetDefaultEventProperties(string defaultEventProperties)
        {
            // A null value is stored as is and passed to TeamApi on the next rebuild.
            _defaultEventProperties = defaultEventProperties;
        }

        //Billing - Trial
        public async Task<RmpTrialSubscription> StartS2FCTrialSubscription(TeamId teamId)
        {
            return await rmpApi.StartS2TrialSubscriptions(teamId);
        }

        public async Task<List<string>> GetUsedTrials()
        {
            return await rmpApi.GetUsedTrials();
        }

        public async Task<List<string>> GetUsedTeamTrials(TeamId teamId)
        {
            return await rmpApi.GetUsedTeamTrials(teamId);
        }

        //User Device
        public async Task<RmpUserDevices> InvokeDeviceAccess(TeamId teamId, string deviceId, string deviceName)
        {
            return await rmpApi.InvokeDeviceAccess(teamId: teamId, deviceId: deviceId, deviceName: deviceName);
        }

        public async Task<RmpUserDevices> RevokeDeviceAccess(TeamId teamId, string deviceId)
        {
            // With no user session set yet, this returns null instead of failing.
            return (rmpApi != null) ? await rmpApi.RevokeDeviceAccess(teamId, deviceId) : null;
        }

        public async Task<RmpRevokeDeviceRequest> RevokeDeviceAccessRequest(TeamId teamId, string deviceId)
        {
            return await rmpApi.RevokeDeviceRequest(teamId, deviceId);
        }

        //Project
        public Task<RmpProject> CreateProject(TeamId teamId, string projectName)
        {
            // Only team_id and name are set, so project_id and every timestamp stay at their
            // defaults on the input, and the client's default error handling applies because no
            // throwOnError is passed.
            RmpCreateProject createProject = new()
            {
                team_id = teamId,
                name = projectName
            };
            return teamApi.CreateProject(createProject);
        }

        /// <summary>
        /// Unlike the two-argument overload, this one carries over the given project's own id,
        /// creator and timestamps instead of leaving them unset.
        /// </summary>
        public Task<RmpProject> CreateProject(TeamId teamId, RmpProject project, bool throwOnError = false)
        {
            RmpCreateProject createProject = new()
            {
                team_id = teamId, project_id = project.project_id, name = project.name,
                last_modified = project.last_modified, created_at = project.created_at, created_by = project.created_by
            };
            return teamApi.CreateProject(createProject, throwOnError);
        }

        /// <summary>
        /// The bool is true only when the client returns a non-null project, and the returned
        /// project itself is discarded. Because is_deleted is copied from the model, the same call
        /// can also mark a project as deleted.
        /// </summary>
        public async Task<bool> UpdateProject(TeamId teamId, RmpProject project, bool throwOnError = false)
        {
            RmpProjectInput updateProjectInput = new()
            {
                team_id = teamId,
                project_id = project.project_id,
                name = project.name,
                last_modified = project.last_modified,
                is_deleted = project.is_deleted
            };
            var rmpProject = await teamApi.UpdateProject(updateProjectInput, throwOnError);
            return (rmpProject != null);
        }

        /// <summary>
        /// Passes true for throwOnError, so a failed delete comes back as an exception instead of a
        /// null result.
        /// </summary>
        public Task DeleteProjectForUnitTests(TeamId teamId, ProjectId projectId)
        {
            RmpProjectInput deleteProjectInput = new()
            {
                team_id = teamId, project_id = projectId
            };
            return teamApi.DeleteProject(deleteProjectInput, true);
        }

        /// <summary>
        /// Only the two ids are sent. The result is the client's project object, which may be null
        /// when throwOnError is false.
        /// </summary>
        public Task<RmpProject> DeleteProject(TeamId teamId, ProjectId projectId, bool throwOnError = false)
        {
            RmpProjectInput deleteProjectInput = new()
            {
                team_id = teamId, project_id = projectId
            };
            return teamApi.DeleteProject(deleteProjectInput, throwOnError);
        }

        //Scene
        public Task<RmpScene> CreateScene(string sceneName, TeamId teamId, ProjectId projectId)
        { RmpCreateScene createScene = new()
            {
                team_id = teamId,
                project_id = projectId,
                name = sceneName
            };
            // Only the three ids and the name are set, and the client's default error handling
            // applies. Note that sceneName comes first here, unlike in the other overload, which
            // starts with teamId.
            return teamApi.CreateScene(createScene);
        }

        public Task<RmpScene> CreateScene(TeamId teamId, RmpScene scene, bool throwOnError = false)
        {
            // Carries over the source_* ids along with the scene's own id and timestamps, so the
            // created scene keeps its link to wherever it was copied from.
            RmpCreateScene createScene = new()
            {
                team_id = teamId, project_id = scene.project_id, scene_id = scene.scene_id,
                source_team_id = scene.source_team_id, source_project_id = scene.source_project_id, source_scene_id = scene.source_scene_id,
                name = scene.name, last_modified = scene.last_modified, created_at = scene.created_at, created_by = scene.created_by
            };
            return teamApi.CreateScene(createScene, throwOnError);
        }

        public async Task<bool> UpdateScene(RmpScene scene, bool throwOnError = false)
        {
            // No team_id is set. The scene is identified by its project and scene ids, and the
            // result is reduced to a non-null check as in UpdateProject.
            RmpSceneInput updateScene = new()
            {
                project_id = scene.project_id,
                scene_id = scene.scene_id,
                name = scene.name,
                last_modified = scene.last_modified,
                is_deleted = scene.is_deleted
            };
            var rmpScene = await teamApi.UpdateScene(updateScene, throwOnError);
            return (rmpScene != null);
        }

        /// <summary>
        /// teamMember must not be null because its user_id is read unconditionally. A null
        /// targetProject leaves target_project_id null through the ?. operator, and the copy always
        /// keeps the source scene's name.
        /// </summary>
        public Task<RmpScene> CopyScene(TeamId teamId, RmpScene scene, RmpUser teamMember, TeamId targetTeamId = null,
                                        RmpProject targetProject = null, bool throwOnError = false)
        {
            var copySceneInput = new RmpCopySceneInput
            {
                team_id              = teamId,
                project_id           = scene.project_id,
                scene_id             = scene.scene_id,
                target_team_id       = targetTeamId,
                target_project_id    = targetProject?.project_id,
                target_scene_name    = scene.name,
                target_scene_created_by = teamMember.user_id
            };
            return teamApi.CopyScene(copySceneInput, throwOnError);
        }

        public Task<RmpScene> DeleteScene(ProjectId projectId, SceneId sceneId, string sceneName, bool throwOnError = false)
        {
            // The scene name is sent along with the two ids in the delete input.
            RmpSceneInput deleteScene = new() {project_id = projectId, scene_id = sceneId, name = sceneName};

            return teamApi.DeleteScene(deleteScene, throwOnError);
        }

        // Asset operations
        public async Task<RmpAsset> GetSceneRmpAssetWithId(ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            // A fresh asset list is requested on every call, so looking up several assets in the
            // same scene this way makes one request per lookup.
            var rmpSceneAssetList = await ListSceneAssets(projectId, sceneId);
            // This gives null both when the list request fails and when no asset has that id.
            return rmpSceneAssetList?.Find(asset => asset.asset_id == assetId);
        }

        public Task<List<RmpTexture>> ListSceneTextureAssets(TeamId teamId, SceneId sceneId, bool throwOnError = false)
        {
            return teamApi.ListSceneTextures(teamId, sceneId, throwOnError);
        }

        public Task<List<RmpTexture>> ListTeamTextureAssets(TeamId teamId)
        {
            return teamApi.ListTeamTextures(teamId);
        }

        public Task<RmpAsset> CreateSceneRmpAsset(TeamId teamId, ProjectId projectId, SceneId sceneId,
                                                  RmpAssetType rmpAssetType, string rootEntityName)
        {
            // The subtype is always Source and the clip subtype always Motion, whatever asset type
            // is passed. throwOnError is fixed at false.
            RmpCreateAsset createSceneAsset = new(rmpAssetType, RmpAssetSubType.Source, RmpClipSubType.Motion)
            {
                team_id = teamId,
                project_id = projectId,
                scene_id = sceneId,
                name = rootEntityName
            };

            return teamApi.CreateAsset(createSceneAsset, false);
        }

        public Task<RmpAssetGroup> CreateSceneRmpAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId,
                                                            string groupId, string clipGroupName, AssetId[] assetIds, long lastModified)
        {
            // The group refers to existing assets by id only. groupId and lastModified come from
            // the caller, not from the server.
            var assetGroup = new RmpAssetGroupInput
            {
                team_id     = teamId,
                project_id  = projectId,
                scene_id    = sceneId,
                group_id    = groupId,
                name        = clipGroupName,
                asset_ids   = assetIds,
                last_modified = lastModified,
            };
            return teamApi.CreateAssetGroup(assetGroup);
        }

        public Task<RmpAssetGroup> CreateSceneRmpAssetGroupV2(TeamId teamId, ProjectId projectId, SceneId sceneId,
                                                                string groupId, string clipGroupName, RmpCreateAsset[] assets)
        {
            // The V2 input carries full create-asset records instead of ids, so the group and its
            // assets can be submitted together. Unlike the first version, no last_modified is set.
            var assetGroup = new RmpAssetGroupInputV2
            {
                team_id     = teamId,
                project_id  = projectId,
                scene_id    = sceneId,
                group_id    = groupId,
                name        = clipGroupName,
                assets      = assets,
            };
            return teamApi.CreateAssetGroupV2(assetGroup);
        }

        public Task<RmpAsset> CreateFolderAsset(TeamId teamId, string folderName, string folderPath, FolderCategory folderCategory,
                                                RmpAsset folderRmpAsset, bool throwOnError = false)
        {
            // The asset type is always SceneFolder. folder_path is the enum member's name, a slash
            // and folderPath, so a member named Clips with folderPath "a/b" gives "Clips/a/b". An
            // undefined enum value makes Enum.GetName return null, which interpolates as empty and
            // gives "/a/b".
            RmpCreateAsset createSceneAsset = new(RmpAssetType.SceneFolder, RmpAssetSubType.Source, RmpClipSubType.Motion)
            {
                team_id = teamId,
                project_id = folderRmpAsset.project_id,
                scene_id = folderRmpAsset.scene_id,
                asset_id = folderRmpAsset.asset_id,
                name = folderName,
                folder_id = folderRmpAsset.folder_id,
                folder_path = $"{Enum.GetName(typeof(FolderCategory), folderCategory)}/{folderPath}",
                last_modified = folderRmpAsset.last_modified,
                created_at = folderRmpAsset.created_at
            };

            return teamApi.CreateAsset(createSceneAsset, throwOnError);
        }

        /// <summary>
        /// Uses the serializer passed in, not the shared assetSerializer. No progress callback is
        /// forwarded, so the upload reports no progress.
        /// </summary>
        public async Task<RmpAsset> CreateSceneAssetIdAsset<T>(TeamId teamId, ProjectId projectId, SceneId sceneId,
                                                               FolderId folderId, RmpAssetType rmpAssetType,
                                                               RmpAssetSubType subType, RmpClipSubType clipSubType, string assetName, T asset,
                                                               IDataSerializer serializer, AssetId assetId) where T : class
        {
            byte[] assetBytes;
            try
            {
                // A serialization failure is logged, and the method returns null without
                // contacting the server.
                assetBytes = serializer.Serialize(asset);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to serialize {@Asset}", asset);
                return null;
            }

            return await CreateSceneAssetIdAsset(teamId, projectId, sceneId, folderId, rmpAssetType, subType, clipSubType, assetName, assetBytes, assetId);
        }

        /// <summary>
        /// Forwards to the private V2 path, which picks single-part or multipart upload by size.
        /// </summary>
        public Task<RmpAsset> CreateSceneAssetIdAsset(RmpAsset rmpAsset, FolderId folderId, byte[] assetBytes, IProgress<float> progressCallback = null)
        {
            return CreateSceneAssetIdAssetV2(rmpAsset, folderId, assetBytes, progressCallback);
        }

        /// <summary>
        /// Uploads a main asset and its dependencies but creates no records. It returns one create
        /// input per dependency followed by one for the main asset, each carrying the temp_id of
        /// its upload, and that element type matches what CreateSceneRmpAssetGroupV2 takes.
        /// </summary>
        public async Task<List<RmpCreateAsset>> UploadAndCreateRmpCreateAssets(List<RmpAsset> rmpAssetsDependencies, RmpAsset rmpAsset, FolderId folderId,
                                                                               List<byte[]> deps, byte[] assetBytes, IProgress<float> progressCallback = null)
        {
            // Holds tasks that are already running, so the URL requests for all dependencies are
            // in flight at the same time.
            List<Task<RmpTempAssetUrl>> urlList = new();
            List<Task> uploadTasks = new();

            List<RmpCreateAsset> rmpCreateAssets = new();

            for (int i = 0; i < rmpAssetsDependencies.Count; i++)
            {
                // Each call starts its request immediately and is not awaited here, so the
                // requests overlap instead of running one after another.
                urlList.Add(GetAssetUploadUrlV2(rmpAssetsDependencies[i]));
            }

            // Awaited while the dependency URL requests are still running. Only the main asset's
            // URL is waited on at this point.
            RmpTempAssetUrl assetUploadUrl = await GetAssetUploadUrlV2(rmpAsset);

            // Dependency uploads start one at a time as their URLs arrive. The main asset's URL
            // was awaited first, but its upload starts only after every dependency upload has
            // started.
            for(int i = 0; i < rmpAssetsDependencies.Count; ++i)
            {
                // Awaiting here means .Result on the next line never blocks. The same completed
                // task is read again later, when temp_id is filled in.
                await urlList[i];
                // deps[i] is paired by index with rmpAssetsDependencies[i], so both lists must
                // have the same length and order.
                uploadTasks.Add(FileTransfer.UploadAsync(urlList[i].Result.temp_asset_url, deps[i]));
            }

            // Started here and awaited only after every dependency upload, so it runs alongside
            // them.
            var uploadAsset = FileTransfer.UploadAsync(assetUploadUrl.temp_asset_url, assetBytes);

            for (int i = 0; i < uploadTasks.Count; ++i)
            {
                await uploadTasks[i];
                // Each finished dependency reports 1 / (deps.Count + 1), a fixed share and not a
                // running total. With 3 deps each report is 0.25, and nothing is reported for the
                // main asset.
                progressCallback?.Report(1f / (deps.Count + 1));
            }

            // If awaiting a dependency upload above throws, this line is never reached, and the
            // main upload may still be running when the exception leaves the method.
            await uploadAsset;

            for (int i = 0; i < rmpAssetsDependencies.Count; i++)
            {
                // Dependency entries always get FolderId.EmptyFolderId and copy last_modified into
                // file_last_modified. Their temp_id comes from the URL task with the same index.
                var dependencyAsset = new RmpCreateAsset(rmpAssetsDependencies[i].AssetType, rmpAssetsDependencies[i].AssetSubType, rmpAssetsDependencies[i].ClipSubType)
                {
                    team_id = rmpAsset.team_id,
                    project_id = rmpAsset.project_id,
                    scene_id = rmpAsset.scene_id,
                    asset_id = rmpAssetsDependencies[i].asset_id,
                    name = string.IsNullOrWhiteSpace(rmpAsset.name) ? "N/A" : rmpAssetsDependencies[i].name,
                    folder_id = FolderId.EmptyFolderId,
                    created_at = rmpAssetsDependencies[i].created_at,
                    last_modified = rmpAssetsDependencies[i].last_modified,
                    file_last_modified = rmpAssetsDependencies[i].last_modified,
                    temp_id = urlList[i].Result.temp_id
                };
                rmpCreateAssets.Add(dependencyAsset);
            }

            // The main asset is added last, after all dependencies, so callers can rely on that
            // order in the returned list.
            rmpCreateAssets.Add(new RmpCreateAsset(rmpAsset.AssetType, rmpAsset.AssetSubType, rmpAsset.ClipSubType)
                                    {
                                        team_id = rmpAsset.team_id,
                                        project_id = rmpAsset.project_id,
                                        scene_id = rmpAsset.scene_id,
                                        asset_id = rmpAsset.asset_id,
                                        name = string.IsNullOrWhiteSpace(rmpAsset.name) ? "N/A" : rmpAsset.name,
                                        folder_id = folderId,
                                        created_at = rmpAsset.created_at,
                                        last_modified = rmpAsset.last_modified,
                                        file_last_modified = rmpAsset.last_modified,
                                        temp_id = assetUploadUrl.temp_id
                                    });

            return rmpCreateAssets;
        }

        /// <summary>
        /// Runs in three steps: ask for an upload URL (single-part or multipart by size), upload
        /// through an UploadState, then create the record with CreateAssetV2, which carries the
        /// upload's temp_id.
        /// </summary>
        private async Task<RmpAsset> CreateSceneAssetIdAssetV2(RmpAsset rmpAsset, FolderId folderId, byte[] assetBytes, IProgress<float> progressCallback = null)
        {
            var input = new RmpAssetUrlInput
                        {
                            team_id = rmpAsset.team_id,
                            project_id = rmpAsset.project_id,
                            scene_id = rmpAsset.scene_id,
                            asset_id = rmpAsset.asset_id,
                            upload = true,
                        };

            // Uploads of 20 MiB or more, counted as 20 * 1024 * 1024 = 20,971,520 bytes, go
            // multipart. A null byte array counts as length 0, so it always takes the single-part
            // path.
            var useMultipart = (assetBytes?.Length ?? 0) >= 20 * 1024 * 1024;
            if (useMultipart)
            {
                // file_size_mb uses integer division, so it rounds down. A 25,000,000-byte file
                // gives 23, and a file just past the 20 MiB threshold gives 20.
                input.multipart = new RmpMultipartUrlInput
                                  {
                                      file_size_mb = assetBytes.Length / 1024 / 1024,
                                  };
            }

            // The returned object holds the temp_id used in the record below and, for multipart,
            // the key and upload id read after the upload finishes.
            RmpTempAssetUrl assetUploadUrl = await teamApi.GetAssetUrlV2(input);

            // UploadState wraps the URL response and collects the part ETags as the upload
            // proceeds. The multipart block below reads them back from it.
            var uploadState = new UploadState(assetUploadUrl);
            await FileTransfer.UploadAsync(uploadState, assetBytes, progressCallback);

            // Unlike the entries built in UploadAndCreateRmpCreateAssets, this one also copies
            // created_by from the source asset.
            var createSceneAsset = new RmpCreateAsset(rmpAsset.AssetType, rmpAsset.AssetSubType, rmpAsset.ClipSubType)
            {
                team_id             = rmpAsset.team_id,
                project_id          = rmpAsset.project_id,
                scene_id            = rmpAsset.scene_id,
                asset_id            = rmpAsset.asset_id,
                name                = string.IsNullOrWhiteSpace(rmpAsset.name) ? "N/A" : rmpAsset.name,
                folder_id           = folderId,
                created_at          = rmpAsset.created_at,
                created_by          = rmpAsset.created_by,
                last_modified       = rmpAsset.last_modified,
                file_last_modified  = rmpAsset.last_modified,
                temp_id             = assetUploadUrl.temp_id
            };

            // The multipart key, upload id and part ETags have to come from this same upload. The
            // part list is built from uploadState after UploadAsync has finished, in the order it
            // holds them.
            if (useMultipart)
            {
                createSceneAsset.multipart_key       = assetUploadUrl.multipart_key;
                createSceneAsset.multipart_upload_id = assetUploadUrl.multipart_upload_id;
                // completedPartETags is read only after the awaited upload, so it reflects every
                // part the upload reported as completed.
                var partCount = uploadState.completedPartETags.Length;
                createSceneAsset.multipart_parts     = new RmpMultipartPartInput[partCount];
                for (var i = 0; i < partCount; i++)
                {
                    createSceneAsset.multipart_parts[i] = new RmpMultipartPartInput(uploadState.completedPartETags[i]);
                }
            }

            // The record is created only after the awaited upload, so a failed upload throws
            // before any record is requested.
            return await teamApi.CreateAssetV2(createSceneAsset);
        }

        /// <summary>
        /// This older path creates the record first, then resolves a plain upload URL and uploads
        /// in one part whatever the size. project_id comes from the parameter, while team_id and
        /// scene_id come from the returned record.
        /// </summary>
        public async Task<RmpAsset> CreateSceneAssetIdAsset(TeamId teamId, ProjectId projectId, SceneId sceneId,
                                                            FolderId folderId, RmpAssetType rmpAssetType,
                                                            RmpAssetSubType subType, RmpClipSubType clipSubType, string assetName, byte[] assetBytes,
                                                            AssetId assetId, IProgress<float> progressCallback = null)
        {
            RmpCreateAsset createSceneAsset = new(rmpAssetType, subType, clipSubType)
            {
                team_id = teamId,
                project_id = projectId,
                scene_id = sceneId,
                asset_id = assetId,
                folder_id = folderId,
                name = assetName
            };
            // The asset record is created before its file is uploaded. If the upload fails, the
            // record stays on the server without a file.
            var rmpAsset = await teamApi.CreateAsset(createSceneAsset);

            // If CreateAsset returned null, reading rmpAsset.team_id here throws a
            // NullReferenceException, and no upload is attempted.
            var url = await teamApi.GetAssetUrl(new RmpAssetUrlInput
            {
                team_id    = rmpAsset.team_id,
                project_id = projectId,
                scene_id   = rmpAsset.scene_id,
                asset_id   = rmpAsset.asset_id,
                upload     = true
            });
            await FileTransfer.UploadAsync(url, assetBytes, progressCallback: progressCallback);
            return rmpAsset;
        }

        /// <summary>
        /// Uploads one texture file and checks the server's ETag against the expected md5 before it
        /// creates the texture record. A null rmpTexture is rejected before any request is made.
        /// </summary>
        public async Task<RmpTexture> CreateSceneTextureAssetV2(RmpTexture rmpTexture, string localPathToFile)
        {
            if (rmpTexture == null)
            {
                throw new ArgumentNullException(nameof(rmpTexture));
            }

            var input = new RmpTextureUrlInput()
            {
                team_id = rmpTexture.team_id,
                asset_id = rmpTexture.asset_id,
                texture_ids = new[]{rmpTexture.texture_id}
            };

            // Only one texture id is requested, and the code below indexes the first result
            // without checking its length, so an empty result throws on that index.
            var textureUploadUrls = await teamApi.GetTextureUploadUrls(input);
            // Only the first returned URL is used, which matches the single texture id in the
            // request.
            var response = await FileTransfer.UploadAsyncAndRead(textureUploadUrls[0].url, localPathToFile);
            // Assigned only inside the try block. If the ETag is missing, the exception skips the
            // md5 comparison and the record creation below.
            string uploadedMd5;
            try
            {
                var eTag = response.Headers.ETag?.Tag;
                if (eTag == null)
                {
                    throw new InvalidOperationException("Etag is missing");
                }
                // The ETag header value is a quoted string, so it is parsed as a JSON string to
                // remove the quotes before comparing it with the md5.
                uploadedMd5 = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(eTag);
            }
            finally
            {
                // The response is disposed even when the ETag is missing and the method throws.
                response?.Dispose();
            }

            // A mismatched checksum throws before the texture record is created, so no record ever
            // points at a bad upload.
            if (uploadedMd5 != rmpTexture.md5)
            {
                _logger.Error("Something went wrong while uploading texture {localPath}. Expected md5: {md5} but was {etag}", localPathToFile, rmpTexture.md5, uploadedMd5);
                throw new Exception($"Uploaded md5 is different from local '{localPathToFile}'. {rmpTexture.md5} != {uploadedMd5}");
            }

            // The record's name is only the file name of the local path, with no directory, while
            // the md5 sent is the expected value, which the check above has confirmed.
            var createTextureInput = new RmpTextureInput
            {
                team_id = rmpTexture.team_id,
                project_id = rmpTexture.project_id,
                scene_id = rmpTexture.scene_id,
                asset_id = rmpTexture.asset_id,
                name = Path.GetFileName(localPathToFile),
                texture_id = rmpTexture.texture_id,
                md5 = rmpTexture.md5,
                last_modified = rmpTexture.last_modified,
                created_at = rmpTexture.created_at,
            };
            return await teamApi.CreateTextureV2(createTextureInput);
        }

        /// <summary>
        /// Sends only scene_id, asset_id and name, and reduces the result to whether the client
        /// returned a non-null asset.
        /// </summary>
        public async Task<bool> UpdateAssetName(SceneId sceneId, AssetId assetId, string name)
        {
            RmpAssetInput updateAsset = new()
            {
                scene_id = sceneId,
                asset_id = assetId,
                name = name
            };
            var rmpAsset = await teamApi.UpdateAsset(updateAsset);
            return rmpAsset != null;
        }

        public async Task<bool> UpdateAsset(RmpAssetInput rmpAssetInput, bool throwOnError = false)
        {
            // Same non-null check as above, with a caller-built input and an optional
            // throwOnError.
            var rmpAsset = await teamApi.UpdateAsset(rmpAssetInput, throwOnError);
            return rmpAsset != null;
        }

        public Task<RmpAsset> DeleteTeamAsset(TeamId teamId, AssetId assetId)
        {
            // Identifies the asset by team and asset id only. DeleteAsset below identifies it by
            // scene and asset id instead.
            RmpAssetInput deleteAsset = new() {team_id = teamId, asset_id = assetId};

            return teamApi.DeleteAsset(deleteAsset);
        }

        public Task<RmpAsset> UpdateAsset(SceneId sceneId, RmpAsset asset, bool throwOnError = false)
        {
            // Copies every listed field from the asset, so the update sends a full snapshot,
            // including is_deleted, rather than only the changed fields.
            RmpAssetInput updateSceneAsset = new()
            {
                team_id = asset.team_id,
                project_id = asset.project_id,
                scene_id = asset.scene_id,
                asset_id = asset.asset_id,
                asset_type = asset.asset_type,
                clip_subtype = asset.clip_subtype,
                created_at = asset.created_at,
                folder_id = asset.folder_id,
                folder_path = asset.folder_path,
                name = asset.name,
                take_metadata = asset.take_metadata,
                last_modified = asset.last_modified,
                is_deleted = asset.is_deleted,
            };
            return teamApi.UpdateAsset(updateSceneAsset, throwOnError);
        }

        public Task<RmpAsset> DeleteAsset(SceneId sceneId, AssetId assetId, bool throwOnError = false)
        {
            // Only the scene and asset ids are sent. The result is the client's asset object,
            // which may be null when throwOnError is false.
            RmpAssetInput deleteAsset = new() {scene_id = sceneId, asset_id = assetId};

            return teamApi.DeleteAsset(deleteAsset, throwOnError);
        }

        public Task<RmpAssetGroup> UpdateAssetGroup(TeamId teamId, SceneId sceneId, string groupId, RmpAssetGroup rmpAssetGroup)
        {
            // asset_ids is copied into a new array. A null asset_ids on the model throws here,
            // before any request is made.
            RmpAssetGroupInput updateAssetGroup = new()
            {
                team_id    = teamId,
                project_id = rmpAssetGroup.project_id,
                scene_id   = sceneId,
                group_id   = groupId,
                name       = rmpAssetGroup.name,
                asset_ids  = rmpAssetGroup.asset_ids.ToArray(),
                is_deleted = rmpAssetGroup.is_deleted,
                last_modified = rmpAssetGroup.last_modified
            };
            return teamApi.UpdateAssetGroup(updateAssetGroup);
        }

        public Task<RmpAssetGroup> DeleteAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId)
        {
            // Identifies the group by team, project, scene and group id only.
            RmpAssetGroupInput deleteAssetGroup = new()
            {
                team_id    = teamId,
                project_id = projectId,
                scene_id   = sceneId,
                group_id   = groupId
            };
            return teamApi.DeleteAssetGroup(deleteAssetGroup);
        }

        public async Task DeleteTextureAsset(TeamId teamId, AssetId assetId, string textureId)
        {
            // Only the three ids are sent, and the client's result is awaited and discarded.
            RmpTextureInput deleteRmpTexture = new()
            {
                team_id = teamId,
                asset_id = assetId,
                texture_id = textureId
            };
            await teamApi.DeleteTexture(deleteRmpTexture);
        }

        public async Task<RmpTexture> UpdateTexture(TeamId teamId, AssetId assetId, string textureId, bool isDeleted, long lastModified)
        {
            // Can mark a texture deleted through isDeleted. lastModified is taken from the caller
            // as is.
            RmpTextureInput updateRmpTexture = new()
            {
                team_id = teamId,
                asset_id = assetId,
                texture_id = textureId,
                is_deleted = isDeleted,
                last_modified = lastModified
            };

            return await teamApi.UpdateTexture(updateRmpTexture);
        }

        public async Task<EntityTypes.Texture.Texture> DownloadTextureFileFromTexture(EntityTypes.Texture.Texture texture)
        {
            // No download happens if the file path or the md5 is already in the library, or if the
            // texture has no asset id. In each of those cases the input texture is returned
            // unchanged.
            if (_localTextureLibrary.LibraryContainsTextureFile(texture.pathToFile))
            {
                return texture;
            }

            if (_localTextureLibrary.LibraryContainsTextureMd5(texture.md5))
            {
                return texture;
            }

            if (string.IsNullOrEmpty(texture.assetId))
            {
                return texture;
            }

            EntityTypes.Texture.Texture newTexture;
            // The stored asset id string is parsed back into an AssetId before the URL is
            // requested from the team client.
            var textureUrl = teamApi.GetTextureURLForAsset(texture.textureId, AssetId.FromString(texture.assetId));
            // The downloaded file keeps the file name of the texture's current path but is placed
            // in the library directory.
            var filePathToDownload = Path.Combine(_localTextureLibrary.LibraryDirectory, Path.GetFileName(texture.pathToFile));
            try
            {
                await FileTransfer.Download(textureUrl, filePathToDownload);
                // AddTextureFileToLibrary may return a different path. The md5 is read from the
                // path it returns.
                filePathToDownload = _localTextureLibrary.AddTextureFileToLibrary(filePathToDownload, copyOriginal: false, moveOriginal: false);

                // Type, asset id and texture id are kept from the input texture. The md5 is
                // recomputed from the file now in the library.
                newTexture = new EntityTypes.Texture.Texture(
                    filePathToDownload, texture.type, texture.assetId, texture.textureId, _localTextureLibrary.GetMd5(filePathToDownload));
            }
            catch (Exception e)
            {
                // A failed download falls back to the original texture instead of throwing.
                _logger.Warning(e, "Failed to refresh texture: {Texture} from server", texture);
                //Could not be downloaded, use the current one.
                newTexture = texture;
            }

            return newTexture;
        }

        /// <summary>
        /// The path returned by AddTextureFileToLibrary is discarded here, so the caller cannot
        /// learn where the file ended up if the library changed it.
        /// </summary>
        public async Task DownloadTextureFileFromId(AssetId assetId, string textureId, string name)
        {
            if (string.IsNullOrEmpty(textureId))
            {
                // The argument passed here is the textureId value, not a parameter name.
                throw new ArgumentNullException(textureId);
            }

            if (assetId == null)
            {
                // assetId is checked after textureId, so when both are missing the textureId error
                // is the one thrown.
                throw new ArgumentNullException(nameof(assetId));
            }

            var textureUrl = teamApi.GetTextureURLForAsset(textureId, assetId);
            // Only the file-name part of name is used, so any directory in it is ignored and the
            // file always lands in the library directory.
            var filePathToDownload = Path.Combine(_localTextureLibrary.LibraryDirectory, Path.GetFileName(name));
            await FileTransfer.Download(textureUrl, filePathToDownload);
            _localTextureLibrary.AddTextureFileToLibrary(filePathToDownload, copyOriginal: false, moveOriginal: false);
        }

        public string GetThumbnailURLForScene(SceneId sceneId)
        {
            return teamApi.GetThumbnailURLForScene(sceneId);
        }

        public async Task<RmpCopySampleAssetsResult> CopySampleAssetsToNewScene(TeamId destinationTeamId, ProjectId targetProjectId,
                                                                                 SceneId targetSceneId)
        {
            var input = new RmpCopySampleAssetsInput
            {
                team_id    = destinationTeamId,
                project_id = targetProjectId,
                scene_id   = targetSceneId
            };
            // Builds the input from the three destination ids and returns the client's result
            // unchanged.
            return await teamApi.CopySampleAssetsToNewScene(input);
        }

        internal async Task<RmpPlanType?> GetTeamStudioPlanType(TeamId teamId)
        {
            // Returns null both when no session has been set and when the license lookup gives
            // null, so callers cannot tell the two cases apart.
            if (rmpApi == null)
            {
                return null;
            }

            var license = await rmpApi.GetTeamLicense(teamId);
            return license?.Plan;
        }

        /// <summary>
        /// upload = false asks for a download URL. The progress callback is passed through to the
        /// buffer download.
        /// </summary>
        public Task<byte[]> DownloadSceneAsset(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float> progress = null)
        {
            var input = new RmpAssetUrlInput
                        {
                            team_id    = teamId,
                            project_id = projectId,
                            scene_id   = sceneId,
                            asset_id   = assetId,
                            upload     = false
                        };

            return DownloadAsset(input, progress);
        }

        /// <summary>
        /// Same input as the byte overload, but the bytes are deserialized with assetSerializer and
        /// no progress is reported.
        /// </summary>
        public Task<T> DownloadSceneAsset<T>(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId) where T : class
        {
            var input = new RmpAssetUrlInput
                        {
                            team_id    = teamId,
                            project_id = projectId,
                            scene_id   = sceneId,
                            asset_id   = assetId,
                            upload     = false
                        };

            return DownloadAsset<T>(input);
        }

        internal Task<T> DownloadAsset<T>(RmpAsset rmpAsset, TeamId teamId, ProjectId projectId) where T : class
        {
            // The scene id comes from the asset record, while team and project come from the
            // arguments.
            var input = CreateAssetUrlInput(rmpAsset, teamId, projectId);
            return DownloadAsset<T>(input);
        }

        internal async Task<T> DownloadAsset<T>(RmpAssetUrlInput input) where T : class
        {
            var bufferBytes = await DownloadAsset(input);
            // The bytes are always deserialized with the shared assetSerializer, whatever format
            // they were uploaded in.
            return assetSerializer.Deserialize<T>(bufferBytes);
        }

        internal async Task<byte[]> DownloadAsset(RmpAssetUrlInput input, IProgress<float> progress = null)
        {
            // Uses GetAssetUrl with its default throwOnError of false, so a failed lookup arrives
            // here as a null or empty string instead of an exception.
            var url = await GetAssetUrl(input);
            if (string.IsNullOrEmpty(url))
            {
                // An empty URL yields null with no download attempt. A null download is logged but
                // still returned.
                return null;
            }

            var bufferBytes = await FileTransfer.DownloadToBuffer(url, progress: progress);

            if (bufferBytes == null)
            {
                _logger.Error($"DownloadAsset(RmpAssetUrlInput input) - Something went wrong downloading file: {input.asset_id}");
            }

            return bufferBytes;
        }

        private async Task<byte[]> DownloadAssetImpl(RmpAssetUrlInput input,
                                                     string filepath,
                                                     Func<RmpAssetUrlInput, Task<string>> getAssetUrlFunc)
        {
            var url = await getAssetUrlFunc(input);
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            await FileTransfer.Download(url, filepath);
            var bytes = await IOHelper.ReadFileBytesAsync(filepath);
            // The temporary file is deleted only after the read succeeds. If the download or the
            // read throws, the file is left behind.
            File.Delete(filepath);
            return bytes;
        }

        /// <summary>
        /// Sets only the team and asset ids and upload = false. The scene-scoped variant below adds
        /// project and scene on top of this.
        /// </summary>
        private RmpAssetUrlInput CreateTeamAssetUrlInput(TeamId teamId, AssetId targetAssetId)
        {
            return new RmpAssetUrlInput
            {
                team_id    = teamId,
                asset_id   = targetAssetId,
                upload     = false,
            };
        }

        /// <summary>
        /// Takes the scene id from the asset record itself, so a caller only supplies team and
        /// project.
        /// </summary>
        public RmpAssetUrlInput CreateAssetUrlInput(RmpAsset targetAsset, TeamId teamId, ProjectId projectId)
        {
            return CreateAssetUrlInput(targetAsset.asset_id, teamId, projectId, targetAsset.scene_id);
        }
        private RmpAssetUrlInput CreateAssetUrlInput(AssetId targetAssetId, TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            var input = CreateTeamAssetUrlInput(teamId, targetAssetId);
            input.project_id = projectId;
            input.scene_id = sceneId;
            return input;
        }

        public Task<string> GetSignedUploadUrlAssetChanges(TeamId teamId, ProjectId projectId, 
                                                           SceneId sceneId, AssetId assetId)
        {
            // Returns the signed URL string from the team client. Nothing is uploaded here.
            return teamApi.GetSignedUploadUrlAssetChanges(new RmpGetUploadUrlAssetChangesInput
            {
                team_id    = teamId,
                project_id = projectId,
                scene_id   = sceneId,
                asset_id   = assetId
            });
        }

        public Task<RmpAssetChanges> LoadSceneAssetChanges(TeamId teamId, ProjectId projectId, 
                                                           SceneId sceneId, AssetId assetId, long lastSyncedTimestamp)
        {
            // The four ids and the timestamp are passed through unchanged in one input record.
            return teamApi.LoadSceneAssetChanges(new RmpLoadAssetChangesInput
            {
                team_id    = teamId,
                project_id = projectId,
                scene_id   = sceneId,
                asset_id   = assetId,
                last_synced_timestamp = lastSyncedTimestamp
            });
        }

        public Task<RmpAssetChanges> SyncSceneAssetChanges(TeamId teamId, ProjectId projectId,
                                                           SceneId sceneId, AssetId assetId,
                                                           string assetFileUrl, long lastSyncedTimestamp)
        {
            // This overload sends the URL of changes already uploaded and sets change_list to
            // null. The other overload does the reverse, so each request carries exactly one of
            // the two.
            return teamApi.SyncSceneAssetChanges(new RmpSyncAssetChangesInput
            {
                team_id = teamId,
                project_id = projectId,
                scene_id = sceneId,
                asset_id = assetId,
                changes_s3_url = assetFileUrl,
                change_list = null,
                last_synced_timestamp = lastSyncedTimestamp
            });
        }

        public Task<RmpAssetChanges> SyncSceneAssetChanges(TeamId teamId, ProjectId projectId,
                                                           SceneId sceneId, AssetId assetId,
                                                           List<RmpAssetChangeInput> changes, long lastSyncedTimestamp)
        {
            // Sends the changes inline and leaves changes_s3_url null.
            return teamApi.SyncSceneAssetChanges(new RmpSyncAssetChangesInput
            {
                team_id = teamId,
                project_id = projectId,
                scene_id = sceneId,
                asset_id = assetId,
                changes_s3_url = null,
                change_list = changes,
                last_synced_timestamp = lastSyncedTimestamp
            });
        }

        /// <summary>
        /// Always asks for a single-part upload URL, with no multipart input, whatever the file
        /// size. UploadAndCreateRmpCreateAssets uses it for both dependencies and the main asset.
        /// </summary>
        private async Task<RmpTempAssetUrl> GetAssetUploadUrlV2(RmpAsset rmpAsset)
        {
            return await teamApi.GetAssetUrlV2(new RmpAssetUrlInput
                                               {
                                                   team_id = rmpAsset.team_id,
                                                   project_id = rmpAsset.project_id,
                                                   scene_id = rmpAsset.scene_id,
                                                   asset_id = rmpAsset.asset_id,
                                                   upload = true
                                               });
        }

        /// <summary>
        /// Returns the path that AddTextureFileToLibrary reports, which may differ from the temp
        /// path. assetId, textureId and name are all checked before any request is made.
        /// </summary>
        public async Task<string> DownloadTexture(AssetId assetId, string textureId, string name)
        {
            if (assetId == null)
            {
                throw new ArgumentNullException(nameof(assetId));
            }

            if (string.IsNullOrEmpty(textureId))
            {
                throw new ArgumentNullException(textureId);
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(name);
            }

            var textureUrl = teamApi.GetTextureURLForAsset(textureId, assetId);
            // The file is first downloaded to the system temp folder and then added to the
            // library. Unlike DownloadTextureFileFromId, this one copies the file into the
            // library and deletes the temp file.
            var filePathToDownload = Path.Combine(Path.GetTempPath(), Path.GetFileName(name));
            // The temp path reuses the name's file part, so two concurrent downloads with the same
            // name would write to the same temp file.
            await FileTransfer.Download(textureUrl, filePathToDownload);
            return _localTextureLibrary.AddTextureFileToLibrary(filePathToDownload, copyOriginal: true, moveOriginal: true);
        }

        //Team
        public Task SetCurrentTeamId(TeamId teamId)
        {
            // Team and library subscriptions are cleared first, so only one team's events are ever
            // active. Device-limiting events are left alone.
            ClearTeam();
            // Subscribes through whichever team client the notifier last received, which is the
            // one from the most recent SubscribeAll, not necessarily the current teamApi.
            notifier.SubscribeToTeamEvents(teamId);
            // Both subscribe calls are started but not awaited. The returned task completes before
            // the subscriptions are in place, and any failure from them goes unobserved.
            notifier.SubscribeToTeamLibraryEvents(teamId);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes the team and motion library subscriptions but leaves device-limiting events and
        /// the clients themselves in place.
        /// </summary>
        public void ClearTeam()
        {
            notifier.UnsubscribeToTeamEvents();
            notifier.UnsubscribeToMolibApiEvents();
        }

        public async Task<List<RmpTeam>> ListMyTeamsWithLicenses()
        {
            // Forwards to rmpApi with no null check.
            return await rmpApi.ListMyTeamsWithLicenses();
        }

        //Members
        public async Task<List<StudioUser>> ListTeamMembers(TeamId teamId)
        {
            // Each team detail entry is wrapped in a StudioUser. A null result from GetTeamDetails
            // would make Select throw.
            var teamUsers = await rmpApi.GetTeamDetails(teamId);
            return teamUsers.Select(x => new StudioUser(x)).ToList();
        }

        public async Task<List<StudioUser>> ListTeamMembersAndAvatars(TeamId teamId)
        {
            var teamMembers = await ListTeamMembers(teamId);
            // This is the same list instance, not a copy, so UpdateAvatar changes the members in
            // place.
            var studioUsers = teamMembers;
            var userAvatars = await teamApi.GetTeamAvatars(teamId);
            // Avatars are fetched one after another on a thread-pool thread. A member with no
            // matching avatar gets null, because a blank URL fails and is logged.
            await Task.Run(async () =>
                           {
                               foreach (StudioUser user in studioUsers)
                               {
                                   // List.Find returns the first avatar whose user_id matches, so
                                   // if duplicates exist, later ones are ignored.
                                   var rmpUserAvatar = userAvatars.Find(userAvatar => userAvatar.user_id == user.userId);
                                   var avatar = await GenerateAvatarFromURL(rmpUserAvatar?.image_url);
                                   user.UpdateAvatar(avatar);
                               }
                           });

            return studioUsers;
        }

        public Task<List<RmpUserAvatar>> ListTeamMembersAvatars(TeamId teamId)
        {
            // Returns the raw avatar records without downloading any images.
            return teamApi.GetTeamAvatars(teamId);
        }

        public Task<List<RmpAsset>> ListTeamAssets(TeamId teamId)
        {
            // Forwards to teamApi and returns the client's list unchanged.
            return teamApi.ListTeamAssets(teamId);
        }

        public async Task<byte[]> GetTeamAvatar(TeamId teamId)
        {
            // This returns null before any user session has been set.
            if (teamApi == null)
            {
                return null;
            }

            RmpTeamAvatar teamAvatar = await teamApi.GetTeamAvatar(teamId);
            // A team without an avatar record gives null without calling GenerateAvatarFromURL, so
            // nothing is logged in that case.
            if (teamAvatar == null)
            {
                return null;
            }
            return await GenerateAvatarFromURL(teamAvatar.image_url);
        }
        public Task<RmpTeamUsersLastSeen> ReportLastSeen(TeamId teamId)
        {
            // Only team_id is sent. The user reported on is not set in this input.
            return teamApi.CreateTeamUsersLastSeen(new RmpTeamUsersLastSeenInput
            {
                team_id = teamId
            });
        }
    }
}
