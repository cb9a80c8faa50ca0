/*
 * Sends periodic frames describing the visible entities of a World as UDP datagrams to endpoints
 * grouped by target application. The first StartLiveStreamingTo call builds a ticker, a stopwatch
 * clock, a LiveStreamService and a LiveStreamCache, and subscribes to the world's update event.
 * Each endpoint pairs its own UDP sender with a frame format that reads from the shared cache. The
 * cache rebuilds its per-entity options on every world update and swaps in fresh dictionaries.
 * Stopping the last target application, or calling ShutdownLiveStreamingService directly, tears
 * all of this down and disposes every UDP sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Jalvorix.LiveStreamService;
using Jalvorix.MotionEngine.Ticker;
using Jalvorix.MotionEngine.ElapsedTimer;
using EntityTypes.Animation;
using Serilog;
using Entities.Helper;
using EntityTypes.Enums;
using Entities.Components;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Persistence;
using Entities;
using EntityTypes.BlendShapes;
using Studio.LiveStreamFrames.Structs;

namespace Studio.LiveStreamFrames
{
    /// <summary>
    /// Streams Studio frames for LiveStreaming
    /// </summary>
    public class StudioFrameStreamer : IStudioLiveStreamer
    {
        /// <summary>
        /// When the service is non-null, the ticker, clock and cache are also non-null; all four
        /// are created together in StartLiveStreamingTo and cleared together in
        /// ShutdownLiveStreamingService.
        /// </summary>
        private LiveStreamService _liveStreamService = null; //null is live stream off
        private FrequencyTicker _liveStreamTicker = null;
        private StopwatchTimer _liveStreamClock = null;
        /// <summary>
        /// Shared by every frame format created while the service runs, so one cache rebuild per
        /// world update serves all endpoints.
        /// </summary>
        private LiveStreamCache _liveStreamCache = null;
        private readonly World _world;
        private readonly ILogger _logger;
        public const int DEFAULT_LIVESTREAM_PORT = 14043;

        /// <summary>
        /// Read by LiveStreamCache.UpdateCache, so a change takes effect only at the next rebuild:
        /// a world update, or the first start after a shutdown.
        /// </summary>
        private bool _liveStreamOnlyPairedLiveInput = false;
        /// <summary>
        /// Keyed by target application; each value keeps the UDP sender together with the service
        /// target built on it, so stopping an application can both remove the target from the
        /// service and dispose its socket.
        /// </summary>
        private readonly Dictionary<LiveStreamingTarget, IEnumerable<(UdpLiveStreamEndpoint udp, LiveStreamTarget target)>> _activeLiveStreamTargets = new Dictionary<LiveStreamingTarget, IEnumerable<(UdpLiveStreamEndpoint udp, LiveStreamTarget target)>>();
        /// <summary>
        /// Guards the service lifecycle fields, the target map and the rate; StartLiveStreamingTo,
        /// StopLiveStreamingTo, ShutdownLiveStreamingService and SetLiveStreamStreamFramerate all
        /// take it.
        /// </summary>
        private readonly object _liveStreamLock = new object();
        private const float DEFAULT_LIVESTREAM_RATE = 30;
        /// <summary>
        /// Frames per second; converted to a whole-millisecond ticker interval wherever the ticker
        /// is created or updated.
        /// </summary>
        private float _liveStreamStreamRate = DEFAULT_LIVESTREAM_RATE;

        public StudioFrameStreamer(World world, ILogger logger)
        {
            // Both dependencies are required; a null argument throws here, before any streaming
            // state exists.
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Streams the current world to a target application via the specified endpoints
        /// </summary>
        /// <param name="targetApplication"> The intended targetapp to livestream to </param>
        /// <param name="endPoints"> The list of <see cref="LiveStreamEndPoint"/> to direct to for the live stream frames </param>
        public void StartLiveStreamingTo(LiveStreamingTarget targetApplication, IEnumerable<LiveStreamEndPoint> endPoints)
        {
            // The argument checks run before the lock, so invalid input never touches shared
            // state.
            if (endPoints == null)
            {
                throw new ArgumentNullException("List of endpoints cannot be null", nameof(endPoints));
            }

            // Count() enumerates the sequence once here, and the loop below enumerates it again.
            if (endPoints.Count() == 0)
            {
                throw new ArgumentException("List of endpoints cannot be empty", nameof(endPoints));
            }

            lock (_liveStreamLock)
            {
                // One registration per target application; to change its endpoints, stop it first
                // and start again.
                if (_activeLiveStreamTargets.ContainsKey(targetApplication))
                {
                    throw new ArgumentException("You are already streaming to given target application.", nameof(targetApplication));
                }

                // Only the first active application builds the shared service; later calls reuse
                // it and only add targets.
                if (_liveStreamService == null)
                {
                    //generate a ticker and start it:
                    _liveStreamTicker = new FrequencyTicker((long)((1f / _liveStreamStreamRate) * 1000));
                    // Interval is (1 / rate) * 1000 truncated to a long, e.g. the default 30 fps
                    // gives 33.33, so 33 ms; 60 fps gives 16 ms.
                    _liveStreamTicker.Start();

                    _liveStreamClock = new StopwatchTimer();

                    //initialize our livestreaming architecture system:
                    _liveStreamService = new LiveStreamService(_liveStreamTicker, _liveStreamClock);

                    //initialize and register an optimization "caching" system to prevent redundancy on each new target frame:
                    _liveStreamCache = new LiveStreamCache(_world, this);
                    // Fills the cache before any target exists, so the first ticks read populated
                    // data rather than the empty initial dictionaries.
                    _liveStreamCache.UpdateCache();

                    //register for callbacks from the world when the state changes so we can update our cache:
                    _world.onWorldUpdated += World_onWorldUpdated;
                }

                // Collects this application's sender and target pairs so StopLiveStreamingTo can
                // undo exactly these registrations later.
                var livestreamingtargetendpoints = new List<(UdpLiveStreamEndpoint udp, LiveStreamTarget target)>();
                //initialize the target and register with livestreamservice:
                foreach (var targetendpoint in endPoints)
                {
                    // Every endpoint gets its own UdpClient, even when several endpoints share a
                    // target application.
                    var udpendpoint = new UdpLiveStreamEndpoint(targetendpoint.GetIPEndPoint());
                    ILiveStreamFrame frameformat;

                    // The JSON cases differ only in two flags: the V4 variants pass true to the
                    // options, selecting the Newton cache instead of the actor cache, and the LZ4
                    // variants pass true as JSONFrame's second argument. VMC and VRChat frames
                    // stream a single actor each.
                    switch (targetendpoint.DataFormat)
                    {
                        case LiveStreamingDataFormat.JSON_V3_LZ4:
                            frameformat = new JSONFrame(new JSONLiveStreamFrameOptions(this, _liveStreamCache, false), true);
                            break;
                        case LiveStreamingDataFormat.JSON_V3:
                            frameformat = new JSONFrame(new JSONLiveStreamFrameOptions(this, _liveStreamCache, false), false);
                            break;
                        case LiveStreamingDataFormat.VMC:
                            frameformat = new VMCFrame(new OneVMCActorLiveStreamFrameOptions(_liveStreamCache));
                            break;
                        case LiveStreamingDataFormat.VRChat:
                            frameformat = new VRChatFrame(new OneVRChatActorLiveStreamFrameOptions(_liveStreamCache));
                            break;
                        case LiveStreamingDataFormat.JSON_V4_LZ4:
                            frameformat = new JSONFrame(new JSONLiveStreamFrameOptions(this, _liveStreamCache, true), true);
                            break;
                        case LiveStreamingDataFormat.JSON_V4:
                            frameformat = new JSONFrame(new JSONLiveStreamFrameOptions(this, _liveStreamCache, true), false);
                            break;
                        default:
                            // An unrecognised format value throws out of the lock.
                            throw new NotImplementedException($"Unknown livestream data format '{targetendpoint.DataFormat}'");
                    }

                    var framestreamtarget = new LiveStreamTarget(udpendpoint, frameformat);
                    livestreamingtargetendpoints.Add((udpendpoint, framestreamtarget));
                    _liveStreamService.AddTarget(framestreamtarget);
                }

                // The application is recorded only after all of its endpoints have been built and
                // added to the service.
                _activeLiveStreamTargets.Add(targetApplication, livestreamingtargetendpoints);

                // Called on every successful start, including when the service was already running
                // for another application.
                _liveStreamService.Start();
            }
        }

        /// <summary>
        /// Handler for the world's update event; rebuilds the cache so the next frames reflect the
        /// new world state.
        /// </summary>
        private void World_onWorldUpdated(object sender, EventArgs e)
        {
            // The null-conditional covers the case where the cache has already been cleared by a
            // shutdown.
            _liveStreamCache?.UpdateCache();
        }

        /// <summary>
        /// Stops the live streaming of the given target application
        /// </summary>
        /// <param name="targetApplication"> target to access </param>
        public void StopLiveStreamingTo(LiveStreamingTarget targetApplication)
        {
            lock (_liveStreamLock)
            {
                // Stopping an application that was never started, or was already stopped, throws
                // rather than doing nothing.
                if (!_activeLiveStreamTargets.ContainsKey(targetApplication))
                {
                    throw new ArgumentException("You are not streaming to given target application.", nameof(targetApplication));
                }

                //close all the endpoints and remove targets
                foreach (var targetendpoint in _activeLiveStreamTargets[targetApplication])
                {
                    // Removing the target from the service comes before disposing its UDP sender.
                    _liveStreamService.RemoveTarget(targetendpoint.target);
                    targetendpoint.udp.Dispose();
                }

                _activeLiveStreamTargets.Remove(targetApplication);

                // When the last application is removed, the whole service, ticker and cache are
                // released, so the next start rebuilds them with the current rate and filter
                // setting.
                if (_activeLiveStreamTargets.Count == 0)
                {
                    //shutdown the livestream service:
                    ShutdownLiveStreamingService();
                }
            }
        }

        //Shuts down the service, UNREGISTERS ALL TARGETS from livestreaming
        public void ShutdownLiveStreamingService()
        {
            // Idempotent: a second call, or a call before any start, returns at the null check
            // without side effects.
            lock (_liveStreamLock)
            {
                if (_liveStreamService == null)
                {
                    //already shutdown
                    return;
                }

                //remove callbacks from world when it world updates:
                _world.onWorldUpdated -= World_onWorldUpdated;

                _liveStreamService.Stop();
                _liveStreamService = null;
                _liveStreamClock = null;

                // Only the ticker is disposed here; the clock and the cache are dropped by
                // clearing their references.
                _liveStreamTicker?.Dispose();
                _liveStreamTicker = null;

                _liveStreamCache = null;

                // Disposes the senders of every application still registered, so a direct call
                // ends all streaming, not just one application's.
                foreach (var targetendpointcollection in _activeLiveStreamTargets.Values)
                {
                    foreach (var targetendpoint in targetendpointcollection)
                    {
                        targetendpoint.udp.Dispose();
                    }
                }
                // Emptying the map lets every target application be started again from scratch.
                _activeLiveStreamTargets.Clear();
            }
        }

        /// <summary>
        /// Set the fps of livestream actor tracking:
        /// 
        /// NOTE: JSON Stream has limited max fps
        /// </summary>
        /// <param name="fps"> Frames Per Second </param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public void SetLiveStreamStreamFramerate(float fps)
        {
            // Zero and negative rates are rejected before the lock; any positive value is stored.
            if (fps <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(fps), "FPS value must be positive");
            }

            lock (_liveStreamLock)
            {
                _liveStreamStreamRate = fps;
                // With no running service the ticker is null and only the stored rate changes; it
                // is used when the next ticker is built. Same truncated millisecond interval as at
                // start, e.g. 24 fps gives 41 ms.
                _liveStreamTicker?.UpdateFrequency((long)((1f / _liveStreamStreamRate) * 1000));
            }
        }

        /// <summary>
        /// Get the fps of livestream actor tracking
        /// </summary>
        /// <returns></returns>
        public float GetLiveStreamFramerate()
        {
            // JSON frames read this same field through GetExpectedStreamFPS, so they see the new
            // value straight away.
            return _liveStreamStreamRate;
        }

        /// <summary>
        /// This will set if LiveStream filters out actors who dont have input devices paired
        /// </summary>
        /// <param name="state"> on / off switch </param>
        public void SetLiveStreamOnlyPairedLiveInput(bool state)
        {
            // Only stores the flag; the cache keeps its current entity set until its next rebuild.
            _liveStreamOnlyPairedLiveInput = state;
        }

        /// <summary>
        /// Get the state of setting if livestream actors were filtered out based on live input devices paired
        /// </summary>
        /// <returns></returns>
        public bool GetLiveStreamOnlyPairedLiveInput()
        {
            return _liveStreamOnlyPairedLiveInput;
        }

        /// <summary>
        /// Builds the same filter that LiveStreamCache.UpdateCache uses: visible entities only, and
        /// live-input-paired ones only when the flag is set.
        /// </summary>
        public ExposedEntityOptions GetLiveStreamExposedEntityOptions()
        {
            return new ExposedEntityOptions
            {
                IncludeLiveInputOnly = _liveStreamOnlyPairedLiveInput,
                IncludeVisibleOnly = true,
            };
        }

        //core handling interfaces for livestreaming
        private sealed class UdpLiveStreamEndpoint : ILiveStreamEndpoint
        {
            private readonly UdpClient _udpTransport;
            private readonly IPEndPoint _endPoint;

            public UdpLiveStreamEndpoint(IPEndPoint endPoint)
            {
                // The client is created unbound and is given the destination on each Send instead
                // of through Connect.
                _udpTransport = new UdpClient();
                _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
            }

            public void Dispose()
            {
                _udpTransport.Dispose();
            }

            public void Send(byte[] bytes)
            {
                // The whole array goes out as one datagram to the stored endpoint.
                _udpTransport.Send(bytes, bytes.Length, _endPoint);
            }
        }

        /// <summary>
        /// Holds per-entity option snapshots for each output family. Frame formats read the
        /// snapshots through the GetCached methods, and UpdateCache replaces them.
        /// </summary>
        private sealed class LiveStreamCache
        {
            private readonly World _world;
            private readonly StudioFrameStreamer _studioFrameStreamer;

            /// <summary>
            /// These references are replaced, never modified, after construction; until the first
            /// UpdateCache they are empty.
            /// </summary>
            private Dictionary<Entity, ActorOptions> _actorOptions = new Dictionary<Entity, ActorOptions>();
            private Dictionary<Entity, VRChatActorOptions> _vrchatActorOptions = new Dictionary<Entity, VRChatActorOptions>();
            private Dictionary<Entity, VMCActorOptions> _vmcActorOptions = new Dictionary<Entity, VMCActorOptions>();
            private Dictionary<Entity, NewtonOptions> _newtonOptions = new Dictionary<Entity, NewtonOptions>();
            private Dictionary<Entity, CharacterOptions> _characterOptions = new Dictionary<Entity, CharacterOptions>();

            public LiveStreamCache(World world, StudioFrameStreamer studioFrameStreamer)
            {
                _world = world ?? throw new ArgumentNullException(nameof(world));
                _studioFrameStreamer = studioFrameStreamer ?? throw new ArgumentNullException(nameof(studioFrameStreamer));
            }

            /// <summary>
            /// Builds complete new dictionaries from the exposed entities and then swaps them in,
            /// so a reader never enumerates a dictionary that is still being filled.
            /// </summary>
            public void UpdateCache()
            {
                var newActorOptions = new Dictionary<Entity, ActorOptions>();
                var newVRChatActorOptions = new Dictionary<Entity, VRChatActorOptions>();
                var newVMCActorOptions = new Dictionary<Entity, VMCActorOptions>();
                var newNewtonOptions = new Dictionary<Entity, NewtonOptions>();
                var newCharacterOptions = new Dictionary<Entity, CharacterOptions>();

                // Reads the paired-input flag at rebuild time; this is where
                // SetLiveStreamOnlyPairedLiveInput takes effect.
                var options = new ExposedEntityOptions
                {
                    IncludeLiveInputOnly = _studioFrameStreamer._liveStreamOnlyPairedLiveInput,
                    IncludeVisibleOnly = true,
                };

                foreach (var entity in ExposedEntityHelper.GetCurrentExposedEntities(_world, options))
                {
                    var entityType = entity.GetEntityType();

                    // Actors feed four caches (actor, VRChat, VMC, Newton); characters feed three
                    // (character, VRChat, VMC); other entity types are left out. Add throws if the
                    // same entity is returned twice.
                    switch (entityType)
                    {
                        //create optimized cache for each target app integration here
                        case EntityType.ACTOR:
                            newActorOptions.Add(entity, ProcessActorEntity(entity));
                            newVRChatActorOptions.Add(entity, ProcessVRChatActorEntity(entity));
                            newVMCActorOptions.Add(entity, ProcessVMCActorEntity(entity));
                            newNewtonOptions.Add(entity, ProcessNewtonEntity(entity));
                            break;
                        case EntityType.CHARACTER:
                            newCharacterOptions.Add(entity, ProcessCharacterEntity(entity));
                            newVRChatActorOptions.Add(entity, ProcessVRChatActorEntity(entity));
                            newVMCActorOptions.Add(entity, ProcessVMCActorEntity(entity));
                            break;
                    }
                }

                //We do not want to allow partially populated cache to happen on other threads so we are going to switch to new dictionaries atomically:
                _actorOptions = newActorOptions;
                _vrchatActorOptions = newVRChatActorOptions;
                _vmcActorOptions = newVMCActorOptions;
                _newtonOptions = newNewtonOptions;
                _characterOptions = newCharacterOptions;
            }

            /// <summary>
            /// Derives four layer flags for the actor's frame metadata. With a clip active, an
            /// actor clip gives its layer flags and a character clip sets only sensors; an actor
            /// absent from the clip keeps all four false. With no active clip, the paired status
            /// from the Newton component is used.
            /// </summary>
            private ActorOptions ProcessActorEntity(Entity entity)
            {
                var newton = entity.GetComponent<NewtonComponent>();
                var sensorsActive = false;
                var handsActive = false;
                var faceActive = false;
                var liveFaceActive = false;

                if (_world.TryGetActiveClip(out IClipPlayer activeClip))
                {
                    if (activeClip.IsEntityWithGuidInClip(newton.entity.guid, out AnimationClip foundClip))
                    {
                        if (foundClip is ActorClip actorClip)
                        {
                            //set force on based on clip:
                            (sensorsActive, handsActive, faceActive, liveFaceActive) = actorClip.HasLayers();
                        }
                        else if (foundClip is CharacterClip _)
                        {
                            //set force on based on clip:
                            sensorsActive = true;
                        }
                    }
                }
                else
                {
                    //base on the state from the profile panel, live wont exist in the clip necessarily
                    (sensorsActive, handsActive, faceActive, liveFaceActive) = newton.GetPairedStatus(false);
                }

                // Built empty and filled after the options object is created, and only when the
                // live face flag is set.
                var actorBlendshapes = new Dictionary<string, float>();
                // Blendshapes are read below only when liveFaceActive is true; in every other case
                // the dictionary stays empty.
                var actorFrameMeta = new ActorFrameMetaData(sensorsActive, handsActive, faceActive, liveFaceActive);
                var options = new ActorOptions(entity.name, newton.humanoidComponent, actorBlendshapes)
                {
                    ActorFrameMeta = actorFrameMeta,
                    Color = newton.actorProfileComponent.color,
                    ActorFrameDimensions = new ActorFrameDimensions(newton.actorProfileComponent.totalHeight, newton.actorProfileComponent.LegLength())
                };

                if (liveFaceActive)
                {
                    PopulateBlendshapes(actorBlendshapes, entity);
                }

                return options;
            }

            /// <summary>
            /// VRChat frames need only the humanoid component; no clip or blendshape data is
            /// gathered.
            /// </summary>
            private VRChatActorOptions ProcessVRChatActorEntity(Entity entity)
            {
                var humanoid = entity.GetComponent<HumanoidComponent>();
                var options = new VRChatActorOptions(humanoid);

                return options;
            }

            /// <summary>
            /// VMC frames always get blendshapes, whatever the clip or pairing state.
            /// </summary>
            private VMCActorOptions ProcessVMCActorEntity(Entity entity)
            {
                var blendshapes = new Dictionary<string, float>();
                PopulateBlendshapes(blendshapes, entity);

                var options = new VMCActorOptions(entity.root, entity.GetComponent<HumanoidComponent>(), blendshapes);
                return options;
            }

            /// <summary>
            /// Same flag logic as ProcessActorEntity, but the options carry the Newton component
            /// itself instead of its humanoid component.
            /// </summary>
            private NewtonOptions ProcessNewtonEntity(Entity entity)
            {
                var newton = entity.GetComponent<NewtonComponent>();
                var sensorsActive = false;
                var handsActive = false;
                var faceActive = false;
                var liveFaceActive = false;

                if (_world.TryGetActiveClip(out IClipPlayer activeClip))
                {
                    if (activeClip.IsEntityWithGuidInClip(newton.entity.guid, out AnimationClip foundClip))
                    {
                        if (foundClip is ActorClip actorClip)
                        {
                            //set force on based on clip:
                            (sensorsActive, handsActive, faceActive, liveFaceActive) = actorClip.HasLayers();
                        }
                        else if (foundClip is CharacterClip _)
                        {
                            //set force on based on clip:
                            sensorsActive = true;
                        }
                    }
                }
                else
                {
                    //base on the state from the profile panel, live wont exist in the clip necessarily
                    (sensorsActive, handsActive, faceActive, liveFaceActive) = newton.GetPairedStatus(false);
                }

                var actorBlendshapes = new Dictionary<string, float>();
                var actorFrameMeta = new ActorFrameMetaData(sensorsActive, handsActive, faceActive, liveFaceActive);
                var options = new NewtonOptions(entity.name, newton, actorBlendshapes)
                {
                    ActorFrameMeta = actorFrameMeta,
                    Color = newton.actorProfileComponent.color,
                    ActorFrameDimensions = new ActorFrameDimensions(newton.actorProfileComponent.totalHeight, newton.actorProfileComponent.LegLength())
                };

                if (liveFaceActive)
                {
                    PopulateBlendshapes(actorBlendshapes, entity);
                }

                return options;
            }

            /// <summary>
            /// Characters always get their joint list and all blendshapes, with no clip or pairing
            /// checks.
            /// </summary>
            private CharacterOptions ProcessCharacterEntity(Entity entity)
            {
                var humanoid = entity.GetComponent<HumanoidComponent>();
                var joints = InitializeJoints(humanoid);

                var blendshapes = new Dictionary<string, float>();
                PopulateBlendshapes(blendshapes, entity);

                var options = new CharacterOptions(entity.name, joints.ToArray(), blendshapes);
                return options;
            }

            /// <summary>
            /// Returns an empty list when the hips bone is missing; otherwise it builds a lookup of
            /// every assigned humanoid bone GUID and walks down from the hips.
            /// </summary>
            private List<Entity> InitializeJoints(HumanoidComponent humanoid)
            {
                var joints = new List<Entity>();
                var skeletonRoot = humanoid.GetBoneEntity(HumanBodyBone.Hips);
                if (skeletonRoot == null)
                {
                    return joints;
                }

                //add the skeleton in order specified from the humanoid expectation
                var lookup = new HashSet<Guid>();
                // Loops over every bone index below LastBone and skips bones with no entity
                // assigned.
                for (int i = 0; i < (int)HumanBodyBone.LastBone; i++)
                {
                    var entity = humanoid.GetBoneEntity((HumanBodyBone)i);
                    if (entity != null)
                    {
                        lookup.Add(entity.guid);
                    }
                }

                // Only the list is needed here; the bool result matters only inside the recursion.
                _ = AddJointsRecursively(joints, lookup, skeletonRoot);

                return joints;
            }

            /// <summary>
            /// Recursive depth first locate joints and append that were preset in the skeleton
            /// </summary>
            /// <param name="joints"></param>
            /// <param name="entity"></param>
            private bool AddJointsRecursively(List<Entity> joints, HashSet<Guid> lookup, Entity entity)
            {
                var added = false;
                //gathering joints
                if (lookup.Contains(entity.guid))
                {
                    joints.Add(entity);
                    added = true;
                }

                for (int i = 0; i < entity.childCount; i++)
                {
                    // The !added check appends a non-bone ancestor once, however many of its child
                    // subtrees contain bones.
                    if (AddJointsRecursively(joints, lookup, entity.GetChild(i)) && !added)
                    {
                        //make this act like a DFS to ensure child >> parent in search, this prioritizes child node priority in final list
                        joints.Add(entity);
                        added = true;
                    }
                }

                return added;
            }

            /// <summary>
            /// Merges the channels of every mesh under the entity into one name-to-value map; a
            /// later mesh overwrites an earlier channel with the same name.
            /// </summary>
            private void PopulateBlendshapes(Dictionary<string, float> blendshapes, Entity entity)
            {
                //gather all the mesh components
                var meshComponents = entity.GetComponentsInChildren<MeshBaseComponent>();

                foreach (var mesh in meshComponents)
                {
                    // A mesh is skipped when it has no blendshapes or when its first blendshape
                    // has no channels; the other blendshapes on that mesh are not checked.
                    if (mesh.blendshapes.Length == 0 || mesh.blendshapes[0].numberOfChannels == 0)
                    {
                        continue;
                    }

                    for (int i = 0; i < mesh.blendshapes.Length; i++)
                    {
                        Blendshape shape = mesh.blendshapes[i];

                        for (int j = 0; j < shape.numberOfChannels; j++)
                        {
                            //each shape can be read in indiv channels
                            blendshapes[shape.GetChannelName(j)] = shape.GetChannelDeformValue(j);
                        }
                    }
                }
            }

            /// <summary>
            /// The returned Values view belongs to whichever dictionary is current at call time; a
            /// later rebuild swaps in a new dictionary and does not change it.
            /// </summary>
            internal IEnumerable<ActorOptions> GetCachedActors()
            {
                return _actorOptions.Values;
            }

            internal IEnumerable<VRChatActorOptions> GetCachedVRChatActors()
            {
                return _vrchatActorOptions.Values;
            }

            internal IEnumerable<VMCActorOptions> GetCachedVMCActors()
            {
                return _vmcActorOptions.Values;
            }

            internal IEnumerable<NewtonOptions> GetCachedNewtons()
            {
                return _newtonOptions.Values;
            }

            internal IEnumerable<CharacterOptions> GetCachedCharacters()
            {
                return _characterOptions.Values;
            }
        }

        //the options and wrapper we send into tracking frame formats that allows for ordering and caching
        private sealed class JSONLiveStreamFrameOptions : IJSONLiveStreamOptions
        {
            private readonly StudioFrameStreamer _studioFrameStreamer;
            private readonly LiveStreamCache _liveStreamCache;
            private readonly bool _useNewtonSkeleton;

            public JSONLiveStreamFrameOptions(StudioFrameStreamer studioFrameStreamer, LiveStreamCache livestreamCache, bool useNewtonSkeleton = false)
            {
                _studioFrameStreamer = studioFrameStreamer ?? throw new ArgumentNullException(nameof(studioFrameStreamer));
                _liveStreamCache = livestreamCache ?? throw new ArgumentNullException(nameof(livestreamCache));
                _useNewtonSkeleton = useNewtonSkeleton;
            }

            public IEnumerable<ActorOptions> GetActorsToStream()
            {
                // One of the two actor views is always empty, so a JSON stream carries either
                // plain actors or Newton actors, never both.
                return (_useNewtonSkeleton) ? Enumerable.Empty<ActorOptions>() : _liveStreamCache.GetCachedActors();
            }

            public IEnumerable<NewtonOptions> GetNewtonsToStream()
            {
                return (_useNewtonSkeleton) ? _liveStreamCache.GetCachedNewtons() : Enumerable.Empty<NewtonOptions>();
            }

            public IEnumerable<CharacterOptions> GetCharactersToStream()
            {
                // Characters are streamed the same way in both skeleton modes.
                return _liveStreamCache.GetCachedCharacters();
            }

            public float GetExpectedStreamFPS()
            {
                // Reads the live rate, so a framerate change is reported even though the cached
                // options object is not rebuilt.
                return _studioFrameStreamer._liveStreamStreamRate;
            }
        }

        //the options and wrapper we send into tracking frame formats that allows for ordering and caching
        private sealed class OneVMCActorLiveStreamFrameOptions : IVMCFrameOptions
        {
            private readonly LiveStreamCache _liveStreamCache;

            public OneVMCActorLiveStreamFrameOptions(LiveStreamCache livestreamCache)
            {
                _liveStreamCache = livestreamCache;
            }

            public VMCActorOptions GetActor()
            {
                // Only one actor is streamed: the first the cache enumerates, or null when no VMC
                // actor is cached.
                return _liveStreamCache.GetCachedVMCActors().FirstOrDefault();
            }
        }

        //the options and wrapper we send into tracking frame formats that allows for ordering and caching
        private sealed class OneVRChatActorLiveStreamFrameOptions : IVRChatFrameOptions
        {
            private readonly LiveStreamCache _liveStreamCache;

            public OneVRChatActorLiveStreamFrameOptions(LiveStreamCache livestreamCache)
            {
                _liveStreamCache = livestreamCache;
            }

            public VRChatActorOptions GetActor()
            {
                // Same single-actor rule as the VMC options: the first cached VRChat actor, or
                // null when none is cached.
                return _liveStreamCache.GetCachedVRChatActors().FirstOrDefault();
            }
        }
    }
}
