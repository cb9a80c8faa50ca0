using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using MessagePack;
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Character.Humanoid;
using Entities.Character.Humanoid.CharacterRepresentation;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Locomotion;
using Entities.Components.LiveInput;
using Entities.Connection;
using Entities.Enumerators;
using Entities.Events;
using static Entities.Events.WorldEvents;
using static Entities.Events.LiveInputEvents;
using Entities.Exceptions;
using Entities.ExposedDetails;
using Entities.ExposedDetails.DetailContainers;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Persistence.IWorld;
using Entities.Persistence.Serializer;
using Entities.Pipeline;
using Entities.Pipeline.Passes;
using Entities.JalvorixCaptureTools.FaceCapture;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Synchronization;
using EntityMathematics;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.LiveInputFrames;
using EntityTypes.CommandApiTypes;
using Entities.Abstractions;
using Entities.JalvorixCaptureTools.SensorHub;

namespace Entities.Persistence
{
	/// <summary>
	///  A world is a container of objects that are synchronized between applications. The entire living
	///  state of a scene live in a world.
	/// </summary>
	[MessagePackObject(false)]
	public class World : IWorld.WorldBase
	{
		public const string DEFAULT_CLIP_NAME = "Clip";
		public const string DEFAULT_SUB_CLIP_NAME = "Motion";

		/// <summary>
		///  This event is fired at the start of recording.
		/// </summary>
		public event EventHandler<OnRecordingStartedEventArgs> onRecordingStarted;

		/// <summary>
		///  This event is fired at the <see cref="StopRecording"/>, right before <see cref="onFinishRecording"/> is
		///  raised with the subset of the recording in the newly allocated subset clip.
		/// </summary>
		public event EventHandler<OnRecordingStoppedEventArgs> onRecordingStopped;

		/// <summary>
		///  This event is raised both when the recording is done and the resulting clip is submitted; and when a
		///  newly baked clip is available.
		/// </summary>
		public event EventHandler<RecordingAssetsEventArg> onFinishRecording;

		/// <summary>
		///  Raised when a recording starts, carrying the recording details for the command API.
		/// </summary>
		public event EventHandler<CommandAPIRecordingInput> OnStartRecording;

		/// <summary>
		///  Raised when a recording stops, carrying the recording details for the command API.
		/// </summary>
		public event EventHandler<CommandAPIRecordingInput> OnStopRecording;

		/// <summary>
		///  The logger to be used for logging diagnostics and messages to the user.
		/// </summary>
		[IgnoreMember] private readonly Serilog.ILogger _logger = global::Entities.Abstractions.Helper.Logger.GetLogger<World>();
		
		/// <summary>
		///  Enables logging the serialized size of each recorded clip.
		/// </summary>
		[IgnoreMember] public static bool DO_RECORDING_MEMORY_MEASURE { get; private set; }

		/// <summary>
		///  The live clips selected for recording.
		/// </summary>
		[IgnoreMember] private readonly List<LiveActorClip> _clipsToRecordList = new List<LiveActorClip>();

		/// <summary>
		///  A recording provider managing the start of a recording, and providing the contexts (time stamps of the
		///  host application as well as the time stamps of all recorded contents) for take and layer normalized
		///  timing calculations.
		/// </summary>
		[IgnoreMember] public RecordingDurationProvider recordingDuration { get; private set; }

		/// <summary>
		///  A library of all registered bone maps.
		/// </summary>
		[IgnoreMember] private readonly List<ICharacterRepresentation> _registeredBoneMaps = new List<ICharacterRepresentation>();

		/// <summary>
		///  A map between device IDs and pending frame buffers to be processed. When in playback, the associated live
		///  root and respective actions will be advanced, whereby when in the recording mode the input data is appended
		///  to the running recorder instance's buffers.
		/// </summary>
		[IgnoreMember] internal readonly ConcurrentDictionary<string, LiveInputFrameBuffer> liveInputFrameBuffers = new ConcurrentDictionary<string, LiveInputFrameBuffer>();
		[IgnoreMember] private System.Collections.Concurrent.ConcurrentDictionary<string, Entities.Persistence.IWorld.WorldBase> inputLatestLiveWorlds = new System.Collections.Concurrent.ConcurrentDictionary<string, Entities.Persistence.IWorld.WorldBase>();
		[IgnoreMember] private ConcurrentDictionary<string, TimeLong> inputLatestTimeStamps = new ConcurrentDictionary<string, TimeLong>();

		[IgnoreMember] private string _recordingClipName;
		[IgnoreMember] private object _recordingContext;

		/// <summary>
		///  The last 'update' time of the world, using <see cref="Stopwatch.GetTimestamp"/>.
		/// </summary>
		[IgnoreMember] private long _lastUpdateTicks;

		/// <summary>
		///  The time accumulated towards the next world update, in seconds.
		/// </summary>
		[IgnoreMember] private float _accumUpdateTime;

		/// <summary>
		///  The recorder of the running recording; null when not recording.
		/// </summary>
		[IgnoreMember] private WorldRecorder recorder;

		/// <summary>
		///  Serialization constructor setup recording, scene and synchronization.
		/// </summary>
		[SerializationConstructor] public World()
		{
			// The serialization constructor registers the built-in bone maps and Coil Pro
			// settings; the minimal constructor below does neither.
			this.Indexer = new WorldIndexer(this);
			this.recordingDuration = new RecordingDurationSystemTime();
			animation = new WorldAnimationContainer(_logger);
			_registeredBoneMaps.Add(new AccuRigCharacterRepresentation());
			_registeredBoneMaps.Add(new DefaultJalvorixCharacterRepresentation());
			_registeredBoneMaps.Add(new HumanIKCharacterRepresentation());
			_registeredBoneMaps.Add(new KinectCharacterRepresentation());
			_registeredBoneMaps.Add(new UnrealEngineCharacterRepresentation());
			InitCoilProSettings();
		}

		/// <summary>
		/// A constructor for creating minimal worlds which do not need a cell tree or other scene-specific operations.
		/// </summary>
		public World(bool skipIndexer = false)
		{
			// Worlds built with skipIndexer have no Indexer, so anything that uses Indexer, such
			// as the live input root lookup, needs a world built without that flag.
			if (!skipIndexer)
			{
				this.Indexer = new WorldIndexer(this);
			}
			this.recordingDuration = new RecordingDurationSystemTime();
			animation = new WorldAnimationContainer(_logger);
		}

		/// <summary>
		///  Invoked by the MessagePack serializer once the object graph has been deserialized. Rebuilds the indexer,
		///  lets every entity deserialize against this world, deserializes the animation container and then resolves
		///  the dependencies of all entities.
		///
		///  <para> All component <c>Deserialize</c> methods are called before any <c>ResolveDependencies</c> method
		///  is invoked on any <c>Entity</c>. </para>
		/// </summary>
		public override void OnDeserialize()
		{
			// The order matters. Every entity is deserialized against this world before the
			// animation container, and every one of them is deserialized before any entity
			// resolves its dependencies. This lets dependencies point at any entity, no matter
			// where it sits in the enumeration.
			base.OnDeserialize();
			Indexer = new WorldIndexer(this);
			foreach (var entity in new AllEntitiesInWorldEnumerable(this))
			{
				entity.SetWorldAndDeserialize(this);
			}
			animation.OnDeserialize(this);
			foreach (var entity in new AllEntitiesInWorldEnumerable(this))
			{
				entity.ResolveDependencies();
			}

			// Frame buffers are per device and belong to the session, not the saved state, so
			// buffers from before deserialization are dropped.
			liveInputFrameBuffers.Clear();

			// With no clip active the world is in live mode, so live clips are told to enter
			// again.
			if (activeClip == null)
			{
				NotifyLiveClipOnEnter();
			}
		}

		/// <summary>
		///  Clears the scene, reverting to an empty state.
		/// </summary>
		public override void ClearWorld()
		{
			// Buffers and recording state are cleared before the base clears entities, so nothing
			// refers to the entities being removed.
			liveInputFrameBuffers.Clear();
			ClearRecordingValues();
			base.ClearWorld();
		}

		/// <summary>
		///  Clears all recording state values; used in cancelation/StopRecording.
		/// </summary>
		private void ClearRecordingValues()
		{
			_recordingContext = null;
			_recordingClipName = null;
			_clipsToRecordList.Clear();
		}

		/// <summary>
		///  Converts a list of clips into a HashSet of actions referenced by those clips' layers.
		/// </summary>
		/// <remarks>
		///  Of the set of selected clips, there may be several layers which reference the same live action;
		///  we need to store it once in the set of actions to start and stop recording.
		/// </remarks>
		private HashSet<BaseLiveAction> ConvertClipListIntoActionSet(List<global::Entities.Animation.LiveActorClip> actorClips)
		{
			// A HashSet keeps one entry per action even when several layers of the selected clips
			// share the same live action, so each action is started and stopped once.
			var liveActionRecordSet = new HashSet<BaseLiveAction>();
			foreach (var layer in actorClips.SelectMany(clip => clip.GetLayers()))
			{
				if (layer.action is BaseLiveAction liveAction)
				{
					liveActionRecordSet.Add(liveAction);
				}
			}
			return liveActionRecordSet;
		}

		/// <summary>
		///  Starts recording all recordable live clips, creating a recorder and starting the recording of every live
		///  action referenced by those clips.
		/// </summary>
		/// <param name="localTime">
		///  The host time at which the recording starts, used as a single reference for all recorded data streams.
		/// </param>
		/// <param name="recordingClipName">
		///  The clip name to be used when recording; falls back to <see cref="DEFAULT_CLIP_NAME"/>.
		/// </param>
		/// <param name="recordingContext">
		///  A record context. This is useful e.g. for passing data back to whatever 'initiated' the recording.
		/// </param>
		/// <returns>True when at least one live action started recording.</returns>
		public async Task<bool> StartRecording(TimeLong localTime, string recordingClipName = "", object recordingContext = null)
		{
			// Values left from an earlier recording are dropped before the new name and context
			// are stored.
			ClearRecordingValues();
			// A null, empty or whitespace name falls back to DEFAULT_CLIP_NAME, so the stopped
			// recording always has a usable clip name.
			_recordingClipName = string.IsNullOrWhiteSpace(recordingClipName) ? DEFAULT_CLIP_NAME : recordingClipName;
			_recordingContext = recordingContext;
			// The duration provider is started with localTime before any action is prepared,
			// because PrepareToStartRecording reads recordingSystemStart from it.
			recordingDuration.StartRecording(this, localTime);
			// Capture live actions recording.

			_clipsToRecordList.Clear();
			var liveActionRecordSet = new HashSet<BaseLiveAction>();

			var stopwatch = Stopwatch.StartNew();
			// Waits at most 500 ms for device pairing, then goes on either way, so a pending
			// pairing can delay the start but never block it.
			this.devicePairingEvent.Wait(500);
			// The recorder and the clip selection are set up under playbacklock, so PlaybackAtTime
			// never sees a recorder without the clips it records.
			lock (playbacklock)
			{
				if (recorder == null)
				{
					recorder = new WorldRecorder(_logger, recordingDuration, localTime);
				}
				_clipsToRecordList.AddRange(this.GetRecordableClips());
				liveActionRecordSet = ConvertClipListIntoActionSet(_clipsToRecordList);
			}

			// With no recordable clip the recorder made above is dropped, so the world stays in
			// playback mode and frames keep being processed.
			if (_clipsToRecordList.Count == 0)
			{
				recorder = null;
				_logger.Warning("World.StartRecording: no live clips found");
				return false;
			}

			// The entity list is computed once here and passed in onRecordingStarted, so listeners
			// get the same set that was logged.
			IReadOnlyList<Entity> entitiesToRecord = BaseClipHelper.GetClipEntities(_clipsToRecordList).ToList().AsReadOnly();
			_logger.Information($"Filtered entities to record; {entitiesToRecord.Count()} entities");
			foreach (var entity in entitiesToRecord)
			{
				_logger.Information("Entity " + entity.name);
			}

			// Every action is registered with the duration provider and prepared before any of
			// them starts, so all of them share one recording start.
			foreach (BaseLiveAction action in liveActionRecordSet)
			{
				recordingDuration.RegisterLiveActionStart(action);
				action.PrepareToStartRecording(recordingDuration.recordingSystemStart);
			}

			// Start and stop both format their time as timecode at a 100 rate, so the command API
			// gets strings it can compare.
			var commandAPIRecordingInput = new CommandAPIRecordingInput
			{
				isStart = true,
				filename = _recordingClipName,
				time = localTime.ToTimeCodeString(new TimeFrameRate(TimeFrameRateMode.TimeCode, 100d)),
				frameRate = (float) TimeFrameRate.ToDouble(TimeFrameRateMode.TimeCode, 100d),
			};

			OnStartRecording?.Invoke(this, commandAPIRecordingInput);

			// Actions are started on a worker thread. An action that refuses to start is put back
			// to NoRecording, so stopping later does not treat it as recording.
			bool result = await Task.Run(()  =>
			{
				int anyActionRecording = 0;

				foreach (BaseLiveAction action in liveActionRecordSet)
				{
					// Every action starts at zero relative time. The offset of each action from
					// the shared start was registered earlier.
					if (!action.StartRecording(TimeLong.zero))
					{
						action.SetRecordingPhase(BaseLiveAction.RecordingPhase.NoRecording);
					}
					else
					{
						anyActionRecording++;
					}
				}

				// Clips are flagged as recording even if none of their actions started; the result
				// below decides whether the recording goes on, and a failed start clears the flags.
				foreach (LiveActorClip liveActorClip in _clipsToRecordList)
				{
					// sets clip to recording mode to ignore scene recording
					liveActorClip.isRecording = true;
				}

				// The recorder is only started when at least one action records. It gets a
				// snapshot of the buffers that exist now.
				if (anyActionRecording > 0)
				{
					recorder.StartRecording(this, liveInputFrameBuffers.Values.ToList());
				}

				return anyActionRecording > 0;
			});
			stopwatch.Stop();
			// A failed start drops the recorder and leaves IsRecording false, and
			// onRecordingStarted is not raised.
			if (!result)
			{
				recorder = null;
				foreach (LiveActorClip liveActorClip in _clipsToRecordList)
				{
					liveActorClip.isRecording = false;
				}
				_logger.Warning("World.StartRecording: no live clips has been started");
				return false;
			}
			_logger.Information($"Start recording preparation time {stopwatch.ElapsedMilliseconds} ms");

			// IsRecording is set only after everything succeeded, because GetRecordableClips
			// returns _clipsToRecordList only while this flag is true.
			IsRecording = true;
			onRecordingStarted?.Invoke(this, new OnRecordingStartedEventArgs(entitiesToRecord));
			return true;
		}

		/// <summary>
		///  Stops recording, processing recorded data in actions and merging the recorded layers into new animation
		///  clips, grouped into a clip group when several clips were recorded.
		/// </summary>
		/// <param name="stopTime">
		///  The time at which the recording stops.
		/// </param>
		/// <returns>The recorded clip or clip group; null when canceled.</returns>
		public async Task<IClipPlayer> StopRecording(TimeLong stopTime = default(TimeLong), IProgress<float> progress = null, bool autoSubmit = true, bool canceled = false, bool setActiveClip = true)
		{
			progress?.Report(0f);
			// IsRecording is cleared first, so later calls to GetRecordableClips query the scene
			// again instead of the recording list.
			IsRecording = false;

			// Stop the recorder, recording all actions and resolving postconditions.
			recordingDuration.StopRecording(stopTime);

			_logger.Information($"Stop recording, recording duration {recordingDuration}");

			// This is invoked on this thread to handle sending the UI changes in time.
			CommandAPIRecordingInput commandAPIRecordingInput = new CommandAPIRecordingInput
			{
				isStart = false,
				filename = _recordingClipName,
				time = recordingDuration.referenceStopTime.ToTimeCodeString(new TimeFrameRate(TimeFrameRateMode.TimeCode, 100d)),
				frameRate = (float)TimeFrameRate.ToDouble(TimeFrameRateMode.TimeCode, 100d),

				backToLive = !setActiveClip
			};

			// OnStopRecording is raised before the slow processing below, so the UI learns of the
			// stop right away. backToLive is the inverse of setActiveClip.
			OnStopRecording?.Invoke(this, commandAPIRecordingInput);

			progress?.Report(0.03f);

			// With nothing selected for recording, any recorder is still stopped and dropped
			// before the throw, so the world can go back to live processing.
			if (_clipsToRecordList.Count == 0)
			{
				if (recorder != null)
				{
					recorder.PrepareToStopRecording();
					this.recorder.StopRecording();
					this.recorder = null;
				}
				_logger.Error("World:StopRecording no active take set");
				throw new EmptyClipException("Nothing was recorded. Ensure you have live input devices paired to visible Actors.");
			}

			progress?.Report(0.05f);

			// Prepare to stop recording, i.e. finalize all data recordings and prepare for comitting the result.
			recorder?.PrepareToStopRecording();
			progress?.Report(0.07f);

			var liveActionRecordSet = ConvertClipListIntoActionSet(_clipsToRecordList);
			foreach (var action in liveActionRecordSet)
			{
				action.PrepareToStopRecording(recordingDuration);
			}
			progress?.Report(0.10f);

			IClipPlayer clipPlayer = null;
			List<AnimationClip> recordedClips = new List<AnimationClip>();
			
			// The recorder and the actions are stopped off the calling thread. Clips lose their
			// recording flag here, so from now on they no longer ignore scene recording.
			await Task.Run(() =>
			{
				recorder?.StopRecording();
				progress?.Report(0.15f);


				float progressLoopStart = 0.15f;

				var progressPerStep = 0.2f / (recordedClips.Count > 0 ? recordedClips.Count : 1);

				foreach (var action in liveActionRecordSet)
				{
					action.StopRecording();
				}

				foreach (var liveActorClip in this._clipsToRecordList)
				{
					liveActorClip.isRecording = false;
					progressLoopStart += progressPerStep;
					progress?.Report(progressLoopStart);
				}

				return;

			});
			// A canceled stop returns null and builds no clips. The live actions still leave the
			// recording state and the recording values are cleared.
			if (canceled)
			{
				foreach (var action in liveActionRecordSet)
				{
					action.PostStopRecording();
				}
				recorder = null;
				ClearRecordingValues();
				return clipPlayer;
			}

			// Convert the live clips into animation clips; a clip group is only created if there are multiple recordings.
			lock (playbacklock)
			{
				var dataSerializer = new MessagePackDataSerializer();
				// A group is made only for more than one clip. One clip is returned as it is and
				// takes the take name itself.
				bool createClipGroup = _clipsToRecordList.Count > 1;
				// The take name gets the lowest free ordinal. With clips "Clip" and "Clip 2" in
				// the scene, the new name is "Clip 3".
				var newClipNameIndex = GetNextAnimationClipIndex(_recordingClipName);
				var newClipName =  (newClipNameIndex > 1 ? _recordingClipName+" "+newClipNameIndex : _recordingClipName);
				foreach (var liveActorClip in _clipsToRecordList)
				{
					var clip = new ActorClip(liveActorClip.newton.component);
					var baseLayers = new List<BaseLayer>(liveActorClip.GetLayers());
					for (int layerIndex = 0; layerIndex < baseLayers.Count; layerIndex++)
					{
						var layer = baseLayers[layerIndex];
						try
						{
							// Live layers take their recorded data from the recorder. Any other
							// layer has to be a TimeActionInstanceLayer, which is deep-copied.
							if (layer is LiveTimeActionReferenceLayer liveLayer)
							{
								recorder.ApplyRecordedLiveLayerIntoANewLayer(liveLayer, clip);
							}
							else
							{
								var typedLayer = layer as TimeActionInstanceLayer;
								BaseLayer newLayer;
								if (typedLayer != null)
								{
									// A serialize and deserialize round trip gives a separate copy
									// of the layer. It then gets new action and layer guids, so it
									// does not clash with the live original, and it spans the
									// whole recording.
									var serializedLayer = dataSerializer.Serialize(typedLayer);
									newLayer = dataSerializer.Deserialize<TimeActionInstanceLayer>(serializedLayer);
									newLayer.action.ChangeId(GuidFactory.GenerateUniqueGuid());
									newLayer.range = new TimeRangeLong(TimeLong.zero, recordingDuration.duration);
								}
								else
								{
									throw new Exception($"Layer type is not correct: {layer.GetType()}");
								}

								newLayer.SetGuid(GuidFactory.GenerateUniqueGuid());
								// The copied layer resolves its references against this world
								// before it is added to the clip.
								newLayer.Deserialize(this);
								clip.AddLayer(newLayer);
							}
						}
						catch (Exception exception)
						{
							_logger.Error(exception, "Failed to apply live layer " + layer.FriendlyName);
						}

						// PostStopRecording runs for every live action layer even if building the
						// layer failed, so the action always leaves the recording state.
						if (layer.action is BaseLiveAction recordedAction)
						{
							recordedAction.PostStopRecording();
						}
					}

					// Layer ranges are recorded relative to the start. When the reference start is
					// non-zero they are moved onto the reference timeline. For example, a
					// reference start of 10 s and a layer range of 0 to 5 s give 10 to 15 s.
					if (recordingDuration.referenceStartTime != TimeLong.zero)
					{
						// Linearize the serialized layers into aligned time.
						foreach (var layer in clip.GetLayers())
						{
							TimeLong deserializeStart = layer.range.start;
							TimeLong deserializeEnd = layer.range.end;
							if (layer is BaseTimeActionLayer timeActionLayer)
							{
								timeActionLayer.GetRangeStartEnd(ref deserializeStart, ref deserializeEnd);
								deserializeStart += recordingDuration.referenceStartTime;
								deserializeEnd += recordingDuration.referenceStartTime;
								layer.CopyRangeFrom(new TimeRangeLong(deserializeStart, deserializeEnd));
							}
						}
					}

					progress?.Report(0.40f);

					// Store transform state.
					TransformComponent rootTransform = clip.GetMainTargetNewton()?.entity.transform;
					if (rootTransform != null)
					{
						clip.StoreRootTransform(rootTransform);
					}
					clip.isRecording = false;
					// Clips in a group are named Motion 1, Motion 2 and so on. A single clip gets
					// the take name.
					clip.name = createClipGroup ? $"{DEFAULT_SUB_CLIP_NAME} {(recordedClips.Count + 1)}" : newClipName;
					// The play range is set after the ranges were moved, so it covers the final
					// layer times.
					clip.SetPlayRangeToLayersRange();
					
					recordedClips.Add(clip);

					StopRecordingForLiveClipWithCoilPro(liveActorClip);
					var body = clip.GetBodyLayer();
					if (body != null)
					{
						var locomotionConstraint = body.timeAction.GetFirstConstraintByType<LocomotionConstraint>();
						// Foot locks are produced only for body layers whose locomotion constraint
						// has EngineVersion 2.
						if (locomotionConstraint is {EngineVersion: 2}) // is smartsuit
						{
							LocomotionLocks.ProduceNewFootLocksForSmartsuit(body, false);
						}
					}

					
					// Memory profiling using serialization
					if (DO_RECORDING_MEMORY_MEASURE)
					{
						var serializedClip = dataSerializer.Serialize(clip);
						var duration =  new EntityTypes.Time(clip.GetDuration());
						_logger.Information($"newActorClip {clip.name} length {duration} size is {serializedClip.Length} bytes");
					}
					else
					{
						var duration =  new EntityTypes.Time(clip.GetDuration());
						_logger.Information($"newActorClip {clip.name} length {duration}");
					}
				}

				if (createClipGroup)
				{
					clipPlayer = new ClipGroup(newClipName, recordedClips);
				}
				else
				{
					// At least one clip always exists here, because an empty recording list makes
					// the method throw earlier.
					clipPlayer = recordedClips[0];
				}

				recorder = null;
				progress?.Report(0.45f);
			}

			// onRecordingStopped is raised before onFinishRecording, in the order the event docs
			// describe.
			onRecordingStopped?.Invoke(this,
				new OnRecordingStoppedEventArgs(clipPlayer));

			// Without autoSubmit the caller gets the clip but neither onFinishRecording nor
			// SetActiveClip runs.
			if (autoSubmit)
			{
				RaiseFinishRecording(clipPlayer);
				progress?.Report(0.80f);

				if (setActiveClip)
				{
					SetActiveClip(clipPlayer);
				}
			}

			ClearRecordingValues();

			return clipPlayer;
		}

		/// <summary>
		///  Gets the list of live clips which are in a state where the actions can be recorded.
		///  <para> If there is a recording in progress, the clips being recorded are returned. </para>
		/// </summary>
		public IEnumerable<LiveActorClip> GetRecordableClips(ExposedEntityOptions exposedEntityOptions = null)
		{
			// While recording, the fixed recording list is returned even if pairing or exposure
			// changes during the take.
			if (IsRecording)
			{
				return _clipsToRecordList;
			}
			IReadOnlyList<LiveActorClip> liveClips;
			// Only the copy is made under the lock. The filter runs later on the copy, so it holds
			// the lock as briefly as possible.
			lock (playbacklock)
			{
				liveClips = this.animation.sceneLiveActorClips.ToList();
			}

			// A clip can be recorded when all of its paired live actions are live and its main
			// target entity is exposed under the given options.
			return liveClips.Where(actor => actor.AreAllPairedLiveActionsLive() && actor.GetMainTargetNewton().entity.IsExposedEntity(exposedEntityOptions));
		}

		/// <summary>
		///  Given a clip prefix (typically a take name), returns the lowest unused ordinal to be appended
		///  to the take name, following this format:
		///
		///  <para> Base: index = 1 => BASE
		///  Subsequent: index > 1 => BASE + " " + ToString(index)</para>
		/// </summary>
		public int GetNextAnimationClipIndex(string clipNamePrefix)
		{
			// Names are copied into an array first, so the ordinal search below works on a plain
			// snapshot.
			string[] clipsNames = new string[animation.sceneAnimationClips.Count];
			for (int i = 0; i < clipsNames.Length; i++)
			{
				clipsNames[i] = animation.sceneAnimationClips[i].name;
			}

			return GetNextClipIndexInList(clipNamePrefix, clipsNames);
		}

		internal static int GetNextClipIndexInList(string clipNamePrefix, string[] clipsNames)
		{
			// The ordinal starts at 1, which is the bare prefix, and goes up until the name is
			// unused. For example, with "Clip" and "Clip 2" taken the result is 3, and with only
			// "Clip 2" taken the result is 1.
			int index = 1;
			string baseName = GetNextClipName(clipNamePrefix, index);

			while (Array.Find(clipsNames, (e) => e == baseName) != null)
			{
				index += 1;
				baseName = GetNextClipName(clipNamePrefix, index);
			}

			return index;
		}

		internal static string GetNextClipName(string clipNamePrefix, int index)
		{
			// An index of 1 or less gives the bare prefix. This matches the way StopRecording only
			// adds an ordinal when the index is greater than 1.
			if (index <= 1)
				return clipNamePrefix;
			else
				return clipNamePrefix + " " + index.ToString();
		}

		private void RaiseFinishRecording(IClipPlayer clip)
		{
			// Raises the event on a worker thread and blocks until the handler signals completion.
			if(onFinishRecording == null)
				return;
			
			// The handler gets the reset event in its arguments and has to signal it. Wait has no
			// timeout, so a handler that never signals blocks this call for good.
			var finishResetEvent = new ManualResetEventSlim();
			Task.Run(() =>
			{
				// The handler gets the recording context stored at StartRecording. It is still set
				// here because ClearRecordingValues runs after this call.
				onFinishRecording(this, new RecordingAssetsEventArg(clip, finishResetEvent, _recordingContext));
			});
			finishResetEvent.Wait();
		}

		public void OnNewClipBaked(AnimationClip clip)
		{
			// Baked clips carry neither a wait handle nor a context, so listeners must allow for
			// both being null.
			onFinishRecording?.Invoke(this, new RecordingAssetsEventArg(clip, null, null));
		}

		#region World Update

		public bool IsTimeToUpdateWorld()
		{
			long accumUpdateTicks = Stopwatch.GetTimestamp();
			long deltaUpdateTicks = accumUpdateTicks - _lastUpdateTicks;
			// Stopwatch ticks are turned into seconds through Stopwatch.Frequency, and the time is
			// added to the running total.
			_accumUpdateTime += (float)deltaUpdateTicks / Stopwatch.Frequency;

			_lastUpdateTicks = accumUpdateTicks;

			// One update step is used up per call. If more than a whole step is still left after
			// that, the total is reset to zero rather than catching up. For example, 2.5 steps
			// pending gives one update and then drops the rest.
			if (_accumUpdateTime > UPDATE_DT)
			{
				_accumUpdateTime -= UPDATE_DT;
				if (_accumUpdateTime > UPDATE_DT)
				{
					_accumUpdateTime = 0;
				}
				return true;
			}

			return false;
		}

		public float CalculateRenderFractionTime()
		{
			long accumUpdateTicks = Stopwatch.GetTimestamp();
			// The elapsed time since the last world update is clamped to one UPDATE_DT, so the
			// fraction returned lies between 0 and 1.
			long dt = accumUpdateTicks - updateTicks;
			float nextAccumUpdateTime = Math.Min(World.UPDATE_DT, (float)(dt) / Stopwatch.Frequency);
			return nextAccumUpdateTime / World.UPDATE_DT;
		}

		/// <summary>
		/// Returns is next world update time or not accumulating the time to call this function.
		/// </summary>
		/// <param name="deltaTimeSec">Time period since last call of this function.</param>
		/// <returns>Is next world update time or not.</returns>
		public bool IsTimeToUpdateWorld(float deltaTimeSec)
		{
			// This does the same as the Stopwatch overload but takes the delta from the caller.
			// Both add to the same total, so only one of them should drive updates.
			_accumUpdateTime += deltaTimeSec;

			if (_accumUpdateTime > UPDATE_DT)
			{
				_accumUpdateTime -= UPDATE_DT;
				if (_accumUpdateTime > UPDATE_DT)
				{
					_accumUpdateTime = 0;
				}
				return true;
			}

			return false;
		}

		#region Event Propagation

		public const int PROCESSING_INPUT_TIME_STOPWATCH_KEY = 905804576;

		public const float FREE_SPOT_SEARCH_STEP = 1.0f;

		public void PlaybackAtTime(TimeLong time)
		{
			// Waits at most 100 ms for the lock. If a recording start or stop holds it longer,
			// this tick is skipped.
			if (Monitor.TryEnter(playbacklock, 100) == false)
			{
				return;
			}

			try
			{
				StopWatchManager.instance.BeginStopwatch(PROCESSING_INPUT_TIME_STOPWATCH_KEY);
				// Pending live frames and worlds are only used in live mode. An active clip or a
				// recorder takes over the actors.
				if (activeClip == null && recorder == null)
				{
					ProcessPendingLiveHubFrames();
					
					ProcessPendingLiveWorlds();
					
				}
				StopWatchManager.instance.EndStopwatch(PROCESSING_INPUT_TIME_STOPWATCH_KEY);

				// RunningPipeline is raised around the time update and the events. It is not
				// restored if they throw, while the lock is always released.
				RunningPipeline++;

				UpdateTimeForPlayback(time);

				FireEvents(time);

				RunningPipeline--;

				lastPlaybackUpdateTime = time;
			}
			finally
			{
				Monitor.Exit(playbacklock);
			}
		}
		#endregion

		/// <summary>
		///  Invokes <see cref="IGizmoPassHandler"/> on all given components.
		/// </summary>
		public void DrawGizmos(IEnumerable<EntityComponent> components, Entity selectedEntity)
		{
			// if we are making a recording we disable this.
			lock (playbacklock)
			{
				foreach (var component in components)
				{
					if (component is IGizmoPassHandler handler)
					{
						handler.OnGizmoDraw(component?.entity == selectedEntity);
					}
				}
			}
		}

		public int GetNumberOfNewtons()
		{
			int count = 0;
			lock (playbacklock)
			{
				foreach (var rootEntity in RootEntities)
				{
					var component = rootEntity.GetComponentInChildren<NewtonComponent>();
					if (component != null)
					{
						// Ghosts of unpaired live inputs are not counted as actors.
						if (!component.IsUnpairedLiveInputGhost())
						{
							count++;
						}
					}
				}
			}
			return count;
		}

		public Vector3 GetFreeNewtonPosition()
		{
			lock (playbacklock)
			{
				var transformComponents = new List<TransformComponent>();

				foreach (var rootEntity in RootEntities)
				{
					// Ghost actors are left out, while imported characters are counted as occupied
					// places.
					if (rootEntity.GetComponentInChildren<NewtonComponent>() != null && rootEntity.GetComponentInChildren<GhostComponent>() == null)
					{
						transformComponents.Add(rootEntity.transform);
					}
					else if (rootEntity.GetComponentInChildren<ImportedCharacterComponent>() != null)
					{
						transformComponents.Add(rootEntity.transform);
					}
				}

				if (transformComponents.Count > 0)
				{
					Vector3 potential = Vector3.Zero;

					// Walks along +X one unit at a time from the origin and returns the first
					// point at least half a step away from every occupied root. For example, roots
					// at 0 and 1 on X give 2. With no occupied roots the result is the origin.
					while (true)
					{
						float nearestDistance = FREE_SPOT_SEARCH_STEP;
						foreach (var transformcomponent in transformComponents)
						{
							var distance = Vector3.Distance(potential, transformcomponent.position);
							if (distance < nearestDistance)
							{
								nearestDistance = distance;
							}
						}

						if (nearestDistance > (FREE_SPOT_SEARCH_STEP / 2f))
						{
							return potential;
						}
						else
						{
							potential.X++;
						}
					}
				}
			}

			return Vector3.Zero;
		}
		#endregion

		public T GetSceneClip<T>(int index)
		{
			// Casts the clip through object, so asking for the wrong T throws
			// InvalidCastException.
			return (T)(object) animation.sceneAnimationClips[index];
		}

		#region Recorder State

		/// <summary>
		///  Disposes the world, logging an error if a recording is still in progress.
		/// </summary>
		public override void Dispose()
		{
			if (this.recorder != null)
			{
				// Disposing during a recording is only logged, and the world is disposed anyway.
				_logger.Error("Unexpected disposing the world during recording!");
			}
			base.Dispose();
		}
		#endregion

		public void RemoveAndResolveDependencies(AnimationClip clip)
		{
			// Dependencies are resolved again after each removal, so references to the removed
			// item are dropped.
			Remove(clip);
			ResolveWorldDependencies();
		}

		public void RemoveAndResolveDependencies(LiveActorClip liveClip)
		{
			Remove(liveClip);
			ResolveWorldDependencies();
		}

		public void RemoveAndResolveDependencies(BaseLiveAction action)
		{
			Remove(action);
			ResolveWorldDependencies();
		}

		public void RemoveAndResolveDependencies(Entity entity)
		{
			Remove(entity);
			ResolveWorldDependencies();
		}

		public void RemoveAndResolveDependencies(ISceneElement sceneElement)
		{
			Remove(sceneElement);
			ResolveWorldDependencies();
		}

		/// <summary>
		///  Attaches a tracker to a bone of the newton with the given guid; on its live action when it is live,
		///  otherwise on the tracker targets of the active clip's coil pro layers.
		/// </summary>
		public void DoNewtonTrackerAttachment(Guid newtonGuid, HumanBodyBone boneAttached, Vector3 position, Quaternion rotation, float timeout, float confidence, float levelConfidence)
		{
			// Attaches the tracker to a bone of the live newton when it is live, and otherwise to
			// the Coil Pro tracker targets of the active clip.
			var requestedNewton = GetComponentByID<NewtonComponent>(newtonGuid);

			if (requestedNewton == null)
			{
				_logger.Error("[World] newton tracker component is not found");
				return;
			}
			if (TryGetLiveActorClip(requestedNewton, out var liveClip))
			{
				if (liveClip.liveBodyCaptureAction.action is SmartsuitProLiveAction smartsuitProLiveAction)
				{
					var newton = smartsuitProLiveAction.GetLiveNewton();
					if (newton != null)
					{
						// Position and rotation come in world space and are turned into the space
						// of the hip's parent before they reach locomotion.
						var humanoidRoot = requestedNewton.humanoidComponent.hip.entity.parent.transform;
						var locPosition = humanoidRoot.InverseTransformPoint(position);
						var locRotation = Quaternion.Inverse(humanoidRoot.rotation) * rotation;
						newton.locomotionComponent.SetTracker(boneAttached, locPosition, locRotation, timeout, confidence, levelConfidence);
						return;
					}
				}
				if (liveClip.liveBodyCaptureAction.action is SkeletalLiveAction skeletalLiveAction)
				{
					if (skeletalLiveAction.liveTargetReference.IsValid)
					{
						if (skeletalLiveAction.liveTargetReference.component.entity.TryGetComponent(out TrackerComponent tkComp))
						{
							// On the skeletal path the tracker gets the world-space values as they
							// are, without the conversion done on the Smartsuit path.
							tkComp.AttachmentBone = boneAttached;
							tkComp.Position = position;
							tkComp.Rotation = rotation;
							tkComp.IsDriven = true;
							return;
						}
					}
				}
			}
			else if (activeClip != null)
			{
				foreach (var animationClip in activeClip.GetClips())
				{
					if (animationClip.TryGetFirstLayerUsingConstraint<SmartglovesCoilProConstraint>(out BaseLayer layer))
					{
						var layerAnimatableReference = layer.GetAnimatableTarget("Skeletal");
						if (layerAnimatableReference != null)
						{
							if (layerAnimatableReference.TryGetTargetEntity(out var targetedEntity))
							{
								if (targetedEntity.TryGetComponent(out TrackerComponent trackerComponent))
								{
									// Clip tracker targets are always attached to the hips,
									// whatever bone was requested.
									trackerComponent.AttachmentBone = HumanBodyBone.Hips;
									trackerComponent.Position = position;
									trackerComponent.Rotation = rotation;
									trackerComponent.IsDriven = true;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		///  Provide the full set of bone maps applicable within this application.
		/// </summary>
		public IEnumerable<ICharacterRepresentation> GetAvailableBoneMaps()
		{
			// Returns the live list, so bone maps registered later show up in it.
			return _registeredBoneMaps;
		}

		/// <summary>
		///  Register an additional bone-map provider.
		/// </summary>
		public void RegisterBoneMap(ICharacterRepresentation map)
		{
			_registeredBoneMaps.Add(map);
		}

		public static bool USE_CONST_KEY_REDUCER { get; set; }

		public int GetNumberOfRecorderJobs()
		{
			if (recorder != null)
				return recorder.GetJobsCount();
			return 0;
		}

		public override bool TrySyncLiveInputWorld(IWorldOfEntities otherWorld)
		{
			// Track packets received for diagnostics.
			this.liveDataStatistics?.ReportReceivedPacket(1);
			
			var world = otherWorld as World;
			if (world.RootEntities.Count == 0)
			{
				this.liveDataStatistics?.ReportEmpty(world.inputProductID, world.liveInputWorldTime);
				return false;
			}
			// The device ID is read from the first root. A world without a live input component
			// there is counted as empty.
			var liveInputComponent = world.RootEntities[0].GetComponentInChildren<BaseLiveInputComponent>();
			if (liveInputComponent == null)
			{
				this.liveDataStatistics?.ReportEmpty(world.inputProductID, world.liveInputWorldTime);
				return false;
			}
			string deviceKey = liveInputComponent.DeviceID;
			world.inputDeviceID = deviceKey;
			// Only the newest world per device is kept. Earlier ones that were not processed yet
			// are replaced.
			if (this.inputLatestLiveWorlds.ContainsKey(deviceKey))
			{
				this.inputLatestLiveWorlds[deviceKey] = world;
			}
			else
			{
				this.inputLatestLiveWorlds.TryAdd(deviceKey, world);
			}

			return true;
		}

		/// <summary>
		///  Merges a received live input world into the entities of the matching live action, initializing the
		///  action when it is new.
		/// </summary>
		private void SyncLiveInputWorldUpdate(WorldBase otherWorld)
		{
			if (otherWorld.Entities.Count == 0)
			{
				this.liveDataStatistics?.ReportEmpty(otherWorld.inputProductID, otherWorld.liveInputWorldTime);
				return;
			}
			Entity syncedRootEntity = null;
			Entities.Animation.Actions.LiveActions.BaseLiveAction liveAction = null;
			bool firstWorld = this.GetLiveInputWorldData(otherWorld, ref syncedRootEntity, ref liveAction);
			var unpairedInputAction = liveAction as GenericLiveAction;

			// Merging waits until the action has finished syncing. Until then the same device
			// keeps feeding newer worlds.
			if (unpairedInputAction == null || !liveAction.IsSyncingComplete())
			{
				// we let the syncing manager keeps syncing until this point is reached
				this.liveDataStatistics?.ReportSyncIncomplete(otherWorld.inputProductID, otherWorld.inputDeviceID, otherWorld.liveInputWorldTime);
				return;
			}
			unpairedInputAction.MergeInputWorld((World) otherWorld, syncedRootEntity);

			// initialization needs to be done after the action has been fully synchronized
			if (firstWorld)
			{
				CallSyncInit(syncedRootEntity, liveAction);
				this.liveDataStatistics?.ReportInitialization(otherWorld.inputProductID, otherWorld.inputDeviceID, otherWorld.liveInputWorldTime, TimeLong.zero);
			}
		}
		private bool GetLiveInputWorldData(IWorldOfEntities otherWorld, ref Entity syncedRootEntity, ref BaseLiveAction liveAction)
		{
			bool addedNewInput = false;
			string otherID = otherWorld.Entities[0].GetComponentInChildren<BaseLiveInputComponent>().DeviceID;
			// Matches an existing entity on both the root name and the device ID.
			syncedRootEntity = Indexer.Entities.FirstOrDefault(e => 
				e.name == otherWorld.Entities[0].name && 
				e.GetComponentInChildren<BaseLiveInputComponent>().DeviceID == otherID);
			liveAction = null;
			if (syncedRootEntity == null)
			{
				// If no local entity matches, a local copy of the input hierarchy is built.
				syncedRootEntity = this.MatchLiveHierarchy(otherWorld);
				if (syncedRootEntity == null)
				{
					_logger.Warning($"Synced Root Entity {otherWorld.Entities[0].name} is not found!");
					return false;
				}
			}
			var animatableComponent = syncedRootEntity.AddComponentIfNotExist<AnimatableComponent>();
			syncedRootEntity.AddComponentIfNotExist<LiveInputComponent>();
			liveAction = this.animation.FindLiveActionFor(animatableComponent);
			if (liveAction == null)
			{
				// A new action is only created here, not added to the scene. The true return value
				// tells the caller to run the initialization.
				liveAction = new GenericLiveAction(syncedRootEntity.name);
				liveAction.liveTargetReference.component = animatableComponent;
				addedNewInput = true;
			}

			return addedNewInput;
		}
		private Entity MatchLiveHierarchy(IWorldOfEntities otherWorld)
		{
			World liveInputWorld = (World)otherWorld;
			World localWorld = new World();
			if (liveInputWorld.RootEntities.Count > 1)
			{
				_logger.Warning($"Live input world must only contain a single root");
			}
			// Only the first root is used. Extra roots are logged and ignored.
			var inputWorldRoot = liveInputWorld.RootEntities[0];
			if(localWorld.GetEntityByID(inputWorldRoot.guid) != null)
			{
				foreach (var inputWorldChild in new AllEntitiesInHierarchyEnumerable(inputWorldRoot))
				{
					if (localWorld.GetEntityByID(inputWorldChild.guid) is null)
					{
						var newLocalEntityChild = new Entity(inputWorldChild.name, inputWorldChild.guid);
						localWorld.AddEntityAsRoot(newLocalEntityChild);
						var localParentChild = localWorld.GetEntityByID(inputWorldChild.parent.guid);
						if (localParentChild != null)
						{
							newLocalEntityChild.SetParent(localParentChild, false);
						}
						foreach (var inputWorldChildComponent in inputWorldChild.components)
						{
							newLocalEntityChild.AddComponent(inputWorldChildComponent.GetType(), inputWorldChildComponent.guid);
						}
					}
				}
			}
			else
			{
				foreach (var inputWorldChild in new AllEntitiesInHierarchyEnumerable(inputWorldRoot))
				{
					// Entities keep their input guids, so parents can be found by guid when
					// children are linked.
					var newLocalEntityChild = new Entity(inputWorldChild.name, inputWorldChild.guid);
					localWorld.AddEntityAsRoot(newLocalEntityChild);
					if (inputWorldChild.parent != null)
					{
						var localParentChild = localWorld.GetEntityByID(inputWorldChild.parent.guid);
						if (localParentChild != null)
						{
							newLocalEntityChild.SetParent(localParentChild, false);
						}
					}
					foreach (var inputWorldChildComponent in inputWorldChild.components)
					{
						newLocalEntityChild.AddComponent(inputWorldChildComponent.GetType(), inputWorldChildComponent.guid);
					}
				}
			}

			// Component state is copied after the whole hierarchy exists. Only components that are
			// IInputSyncable get data.
			foreach (var inputWorldChildComponent in new AllEntitiesInHierarchyEnumerable(inputWorldRoot).SelectMany(inputWorldChild=> inputWorldChild.components))
			{
				if (localWorld.GetComponentByID(inputWorldChildComponent.guid) is IInputSyncable localComponent)
				{
					localComponent.Copy(inputWorldChildComponent);
				}
			}
			return localWorld.RootEntities[0];
		}
		public T RegisterHubFrameBuffer<T>(int pluginID, string deviceID) where T : LiveInputFrameBuffer, new()
		{
			// A null device ID registers nothing and returns null.
			if (deviceID == null)
			{
				return default(T);
			}

			T liveInputFrameBuffer;
			if (!this.liveInputFrameBuffers.ContainsKey(deviceID))
			{
				var newLiveInputFrameBuffer = new T { pluginID = pluginID, deviceID = deviceID };
				liveInputFrameBuffer = newLiveInputFrameBuffer;
				this.liveInputFrameBuffers.TryAdd(deviceID, newLiveInputFrameBuffer);
			}
			else
			{
				// A device ID that is already registered with another buffer type returns null.
				// The existing buffer is never replaced.
				if (this.liveInputFrameBuffers[deviceID] is T typedFrameBuffer)
				{
					return typedFrameBuffer;
				}
				else
				{
					return default(T);
				}
			}

			return liveInputFrameBuffer;
		}
		public bool TrySyncLiveInputHubFrame(ref SensorHubFrame sensorHubFrame)
		{
			// Track packets received for diagnostics.
			this.liveDataStatistics?.ReportReceivedPacket(1);

			string deviceKey = sensorHubFrame.UserProductID;
			// Frames without a product ID cannot be tied to a device and are only counted.
			if (string.IsNullOrEmpty(deviceKey))
			{
				this.liveDataStatistics?.ReportEmpty(sensorHubFrame.productID, sensorHubFrame.TimeStamp);
				return false;
			}

			// Suit and glove frames get different buffer types, each under its own plugin ID,
			// which is also used for the statistics.
			if (sensorHubFrame.isSmartsuit)
			{
				// smartsuit pro data is received, and applied to data structures
				SmartsuitProFrameBuffer liveInputFrameBuffer = RegisterHubFrameBuffer<SmartsuitProFrameBuffer>(JalvorixCaptureTools.InternalInputDeviceConst.SMARTSUIT_PRO_PLUGIN_ID, deviceKey);
				if (liveInputFrameBuffer == null)
				{
					this.liveDataStatistics?.ReportEmpty(JalvorixCaptureTools.InternalInputDeviceConst.SMARTSUIT_PRO_PLUGIN_ID, sensorHubFrame.TimeStamp);
					return false;
				}

				liveInputFrameBuffer.SetDeserializedFrameExchange(ref sensorHubFrame);
				// Timestamp rewinds are only reported. The frame is still passed on.
				if (liveInputFrameBuffer.hasRewindTriggered)
				{
					liveDataStatistics?.ReportTimestampRewind(JalvorixCaptureTools.InternalInputDeviceConst.SMARTSUIT_PRO_PLUGIN_ID, liveInputFrameBuffer.deviceID, liveInputFrameBuffer.lastRewindTimestamp);
				}
				SyncBufferedLiveInputKey(deviceKey, liveInputFrameBuffer);
			}
			else
			{
				var liveInputFrameBuffer = RegisterHubFrameBuffer<SmartglovesFrameBuffer>(JalvorixCaptureTools.InternalInputDeviceConst.SMARTGLOVES_PLUGIN_ID, deviceKey);
				if (liveInputFrameBuffer == null)
				{
					this.liveDataStatistics?.ReportEmpty(JalvorixCaptureTools.InternalInputDeviceConst.SMARTGLOVES_PLUGIN_ID, sensorHubFrame.TimeStamp);
					return false;
				}
				liveInputFrameBuffer.SetDeserializedFrameExchange(ref sensorHubFrame);
				if (liveInputFrameBuffer.hasRewindTriggered)
				{
					liveDataStatistics?.ReportTimestampRewind(JalvorixCaptureTools.InternalInputDeviceConst.SMARTGLOVES_PLUGIN_ID, liveInputFrameBuffer.deviceID, liveInputFrameBuffer.lastRewindTimestamp);
				}
				SyncBufferedLiveInputKey(deviceKey, liveInputFrameBuffer);
			}

			return true;
		}

		public bool TrySyncLiveInputFaceCaptureFrame(ref FaceFrame faceFrame)
		{
			// Track packets received for diagnostics.
			this.liveDataStatistics?.ReportReceivedPacket(1);

			string deviceKey = faceFrame.UserProductID;
			if (string.IsNullOrEmpty(deviceKey))
			{
				this.liveDataStatistics?.ReportEmpty(JalvorixCaptureTools.InternalInputDeviceConst.FACE_CAPTURE_IOS_PLUGIN_ID, faceFrame.TimeStamp);
				return false;
			}
			var liveInputFrameBuffer = RegisterHubFrameBuffer<FaceCaptureFrameBuffer>(JalvorixCaptureTools.InternalInputDeviceConst.FACE_CAPTURE_IOS_PLUGIN_ID, deviceKey);
			if (liveInputFrameBuffer == null)
			{
				this.liveDataStatistics?.ReportEmpty(JalvorixCaptureTools.InternalInputDeviceConst.FACE_CAPTURE_IOS_PLUGIN_ID, faceFrame.TimeStamp);
				return false;
			}
			liveInputFrameBuffer.SetDeserializedFrameExchange(ref faceFrame);
			if (liveInputFrameBuffer.hasRewindTriggered)
			{
				liveDataStatistics?.ReportTimestampRewind(JalvorixCaptureTools.InternalInputDeviceConst.FACE_CAPTURE_IOS_PLUGIN_ID, liveInputFrameBuffer.deviceID, liveInputFrameBuffer.lastRewindTimestamp);
			}
			SyncBufferedLiveInputKey(deviceKey, liveInputFrameBuffer);

			return true;
		}

		#region Live Input
		public void SyncBufferedLiveInputKey(string deviceKey, LiveInputFrameBuffer liveInputFrameBuffer, bool skipRecorder=false)
		{
			bool anyLiveActions = false;
			int numberOfLiveActions = this.animation.sceneLiveActions.Count;
			// Only the first live action with this device ID gets the data.
			for (int i = 0; i < numberOfLiveActions; i++)
			{
				BaseLiveAction liveAction = this.animation.sceneLiveActions[i];
				if (liveAction != null && liveAction.DeviceID == deviceKey)
				{
					anyLiveActions = liveAction.InputDataReceived(liveInputFrameBuffer);
					break;
				}
			}
			// A recorder job is queued only if an action took the data. skipRecorder lets callers
			// feed actions without recording.
			if (this.recorder != null && anyLiveActions && !skipRecorder)
			{
				this.recorder.AddJob(deviceKey);
			}
		}

		/// <summary>
		/// Processes the pending frame buffers per device ID, updating the synced live entities and creating
		/// live input roots where no live action exists yet.
		/// </summary>
		protected void ProcessPendingLiveHubFrames()
		{
			// We need to prevent this job from analyzing the live input while recording is in process because it pollutes the live inputs.
			if (recorder != null)
			{
				return;
			}

			// Note, we assume here that world "update" is a single thread entity matrix update, because the independent 
			// input worlds may yet be in a rest pose.
			var liveInputFrameBuffers = this.liveInputFrameBuffers.ToArray();
			if (liveInputFrameBuffers.Length == 0)
			{
				return;
			}
			for (var i = 0; i < liveInputFrameBuffers.Length; i++)
			{
				if (liveInputFrameBuffers[i].Value.IsDataReady())
				{
					var liveAction = this.GetLiveActionByDeviceID(liveInputFrameBuffers[i].Key);
					// An unpaired device gets a newly created live input root to drive.
					var syncedLiveEntity = liveAction?.GetSyncedLiveEntity() ?? liveInputFrameBuffers[i].Value.CreateLiveInputRoot();

					// Unpaired devices always update. Paired actions without their own solver
					// update only when the newest hardware timestamp is later than the last one
					// used, so a frame is not applied twice.
					if (liveAction == null || !liveAction.hasOwnSolver && !(liveInputFrameBuffers[i].Value.GetLatestHistoryFrame().TimeStamp <= liveAction.LastHardwareTimestamp))
					{
						this.UpdateInputSyncedEntitiesFromLatestLiveFrame(liveInputFrameBuffers[i].Value, syncedLiveEntity, ref liveAction);
					}
				}
			}
		}

		protected void ProcessPendingLiveWorlds()
		{
			// Note, we assume here that world "update" is a single thread entity matrix update, because the independent input worlds may yet be in a rest pose.
			if (this.inputLatestLiveWorlds.Count == 0)
			{
				return;
			}

			var actorWorlds = new List<WorldBase>();
			foreach (var inputLatestLiveWorld in this.inputLatestLiveWorlds)
			{
				// A world is processed only when its time is later than the last one seen for that
				// device. Repeats and rewinds are counted as duplicates.
				bool hasTimeEntry = inputLatestTimeStamps.TryGetValue(inputLatestLiveWorld.Key, out var oldTimeStamp);
				if (!hasTimeEntry || oldTimeStamp < inputLatestLiveWorld.Value.liveInputWorldTime)
				{
					actorWorlds.Add(inputLatestLiveWorld.Value);
				}
				else
				{
					// Track repeated or rewinded packets - only eligible for updates once.
					this.liveDataStatistics?.ReportDuplicated(inputLatestLiveWorld.Value.inputProductID, inputLatestLiveWorld.Value.inputDeviceID, inputLatestLiveWorld.Value.liveInputWorldTime);
				}

				// The stored time is set either way, so a rewound time becomes the new baseline.
				if (!hasTimeEntry)
				{
					inputLatestTimeStamps.TryAdd(inputLatestLiveWorld.Key, inputLatestLiveWorld.Value.liveInputWorldTime);
				}
				else
				{
					this.inputLatestTimeStamps[inputLatestLiveWorld.Key] = inputLatestLiveWorld.Value.liveInputWorldTime;
				}
			}
			foreach (var syncedliveInputWorldEntities in actorWorlds)
			{
				this.SyncLiveInputWorldUpdate(syncedliveInputWorldEntities);
			}
		}

		/// <summary>
		///  Updates the input synced entities based on the latest live input frame to arrive.
		/// </summary>
		public bool UpdateInputSyncedEntitiesFromLatestLiveFrame(LiveInputFrameBuffer buffer, Entity rootEntity, ref BaseLiveAction liveAction)
		{
			var result = GetLiveInputSyncedEntitiesFromLatestLiveFrame(buffer, rootEntity, ref liveAction);
			// Until the action and the root have finished syncing, or while input solving is
			// blocked, the frame is not applied.
			if (liveAction == null || !liveAction.IsSyncingComplete() || !rootEntity.IsSyncingComplete() || liveAction.shouldBlockInputSolveProcessing)
			{
				// we let the syncing manager keeps syncing until this point is reached
				this.liveDataStatistics?.ReportSyncIncomplete(buffer.pluginID, buffer.deviceID, buffer.GetLatestHistoryFrame().TimeStamp);
				return false;
			}

			// Initialization runs once, for a newly created action, and only after syncing is
			// complete.
			if (result)
			{
				CallSyncInit(rootEntity, liveAction);
				
				this.liveDataStatistics?.ReportInitialization(buffer.pluginID, buffer.deviceID, buffer.GetLatestHistoryFrame().TimeStamp, TimeLong.zero);
			}

			if (liveAction.hasOwnSolver == false)
			{
				liveAction.OnUpdateFromLatestLiveFrame();
			}

			return true;
		}

		private bool GetLiveInputSyncedEntitiesFromLatestLiveFrame(LiveInputFrameBuffer buffer, Entity rootEntity, ref BaseLiveAction liveAction)
		{
			bool actionIsNew = false;
			var liveInputFrameTimestamp = buffer.GetLatestHistoryFrame().TimeStamp;
			// If the buffer cannot update the root's component, the action reference is cleared,
			// so the caller does not go on with stale data.
			if (!buffer.UpdateLiveInputComponentAndFrame(rootEntity))
			{
				this.liveDataStatistics?.ReportEmpty(buffer.pluginID, liveInputFrameTimestamp);
				liveAction = null;
				return false;
			}
			var liveInputComponent = rootEntity.GetComponentWithInterface<BaseLiveInputComponent>();
			if (liveInputComponent == null)
			{
				this.liveDataStatistics?.ReportEmpty(buffer.pluginID, liveInputFrameTimestamp);
				liveAction = null;
				return false;
			}
			rootEntity.AddComponentIfNotExist<LiveInputComponent>();

			if (liveAction == null)
			{
				// The component may not have enough data for an action yet. It is tried again on
				// later frames.
				liveAction = liveInputComponent.CreateNewLiveAction(buffer);
				if (liveAction == null)
				{
					// Not enough live data to assign to an action yet.
					this.liveDataStatistics?.ReportEmpty(buffer.pluginID, liveInputFrameTimestamp);
					return false;
				}
				liveAction.LastSystemTimestamp = Stopwatch.GetTimestamp();
				actionIsNew = true;
			}
			// The aligned stamp and the hardware timestamp are updated on every frame. The system
			// timestamp is only set when the action is created.
			liveAction.LastSystemAlignedStamp = liveAction.LastSystemTimestamp;
			liveAction.LastHardwareTimestamp = liveInputFrameTimestamp;

			if (buffer is TypedLiveInputFrameBuffer<SensorHubFrame> sensorHubFrameBuffer)
			{
				// Only sensor hub buffers carry a target rate for the action's processing rate.
				liveAction.inputProcessRate.SetTargetValueRate(((SensorHubFrame)sensorHubFrameBuffer.GetLatestHistoryFrame()).TargetRate);
			}
			UpdateCoilProFromLiveInput(liveInputComponent, liveAction, true);

			return actionIsNew;
		}
		#endregion

		/// <summary>
		///  Converts instances of ComponentGuid, EntityGuid, ActionGuid and ClipGuid from guids to instances.
		/// </summary>
		private object[] ConvertAnyGuids(object[] objects)
		{
			for (var i = 0; i < objects.Length; i++)
			{
				// The array is changed in place. Guid wrappers that do not resolve become null.
				switch (objects[i])
				{
					case ComponentGuid g:
						objects[i] = GetComponentByID(g.guid);
						break;
					case EntityGuid e:
						objects[i] = GetEntityByID(e.guid);
						break;
					case ActionGuid a:
						objects[i] = GetActionById(a.guid);
						break;
					case ClipPlayerGuid c:
						objects[i] = GetClipPlayerByID(c.guid);
						break;
				}
			}

			return objects;
		}

		/// <summary>
		///  Applies a serialized property change, dispatching on the type of object the change path refers to.
		/// </summary>
		public bool ApplyChange(SerializedPropertyChange propertyChange)
		{
			var path = propertyChange.path;
			switch (propertyChange.GetChangeType())
			{
				case PropertyChangeObjectType.EntityComponentProperty:
					return ApplyExposedEntityComponentChange(path, propertyChange.ReadValues());
				case PropertyChangeObjectType.ActionProperty:
					return ApplyExposedActionChange(path, propertyChange.ReadValues());
				case PropertyChangeObjectType.TakeProperty:
					return ApplyExposedClipChange(path, propertyChange.ReadValues());
				case PropertyChangeObjectType.ClipGroup:
					return ApplyExposedClipGroupChange(path, propertyChange.ReadValues());
				case PropertyChangeObjectType.None:
					// A change with no exposed type goes by its path to a synchronized member.
					ISynchronizedMemberPathSegment currentSynchronizedMemberPathSegment = GetSynchronizedMemberPathSegment(path, out var memberName);
					return ApplySyncableChange(currentSynchronizedMemberPathSegment, propertyChange, memberName);
				default:
					_logger.Error($"World.ApplyChange: unknown PropertyChangeObjectType '{propertyChange.GetChangeType()}'");
					return false;
			}
		}

		/// <summary>
		///  Applies a change to the synchronized property or method with the given member name on the given
		///  path segment.
		/// </summary>
		public bool ApplySyncableChange(ISynchronizedMemberPathSegment currentSynchronizedMemberPathSegment, SerializedPropertyChange propertyChange, string memberName)
		{
			try
			{
				// Properties are checked before methods, so a property wins when both have the
				// same name. A property gets only the first value.
				if (SynchronizationFactory.FindProperty(currentSynchronizedMemberPathSegment, memberName, out var property))
				{
					property.SetValue(ConvertAnyGuids(propertyChange.ReadValues())[0]);
				}
				else if (SynchronizationFactory.FindMethod(currentSynchronizedMemberPathSegment, memberName, out var method))
				{
					// A method with no serialized values is called without arguments.
					if (propertyChange.serializedProperties.Count == 0)
						method.Execute();
					else
						method.Execute(ConvertAnyGuids(propertyChange.ReadValues()));
				}
			}
			catch (Exception exception)
			{
				_logger.Error($"World.ApplySyncableChange({currentSynchronizedMemberPathSegment}, {propertyChange?.path ?? "<NULL>"}, {memberName})[B] exception: \n{exception}\n{exception.Message}\n{exception.InnerException}");
				return false;
			}

			return true;
		}

		/// <summary>
		///  Applies an exposed component change to the world's component.
		/// </summary>
		private bool ApplyExposedEntityComponentChange(string path, object[] values)
		{
			EntityComponent item;
			try
			{
				Guid guid = GetGuidFromMessagePath(path);
				item = GetComponentByID(guid);
				return ApplyExposedChange(trimmedPath => ExposedPropertyFactory.GetProperty<BaseExposedDetail>(item, this, trimmedPath), path, values);
			}
			catch (Exception exception)
			{
				_logger.Error($"World.ApplyExposedEntityComponentChange({path})[A] exception: \n{exception}\n{exception.Message}\n{exception.InnerException}");
				return false;
			}
		}

		/// <summary>
		///  Applies an exposed action change to the world's existing action instance.
		/// </summary>
		private bool ApplyExposedActionChange(string path, object[] values)
		{
			BaseAction action;
			try
			{
				Guid guid = GetGuidFromMessagePath(path);
				action = GetLiveActionByID(guid);
				return ApplyExposedChange(trimmedPath => ExposedPropertyFactory.GetProperty<BaseExposedDetail>(action, this, trimmedPath), path, values);
			}
			catch (Exception exception)
			{
				_logger.Error($"World.ApplyExposedActionChange({path})[A] exception: \n{exception}\n{exception.Message}\n{exception.InnerException}");
				return false;
			}
		}

		/// <summary>
		///  Applies an exposed 'take' change to the world's existing clip instance.
		/// </summary>
		private bool ApplyExposedClipChange(string path, object[] values)
		{
			BaseClip clip;
			try
			{
				Guid guid = GetGuidFromMessagePath(path);
				clip = GetAnimationClipByID(guid);
				// The take may be a stored animation clip or a live clip. The stored clip is tried
				// first.
				clip = clip ?? GetLiveClipByID(guid);
				return ApplyExposedChange(trimmedPath => ExposedPropertyFactory.GetProperty<BaseExposedDetail>(clip, this, trimmedPath), path, values);
			}
			catch (Exception exception)
			{
				_logger.Error($"World.ApplyExposedTakeChange({path})[A] exception: \n{exception}\n{exception.Message}\n{exception.InnerException}");
				return false;
			}
		}

		/// <summary>
		///  Applies an exposed change to the world's existing clip group instance.
		/// </summary>
		private bool ApplyExposedClipGroupChange(string path, object[] values)
		{
			ClipGroup clipGroup;
			try
			{
				Guid guid = GetGuidFromMessagePath(path);
				clipGroup = GetClipGroupByID(guid);
				return ApplyExposedChange(trimmedPath => ExposedPropertyFactory.GetProperty<BaseExposedDetail>(clipGroup, this, trimmedPath), path, values);
			}
			catch (Exception exception)
			{
				_logger.Error($"World.ApplyExposedTakeChange({path})[A] exception: \n{exception}\n{exception.Message}\n{exception.InnerException}");
				return false;
			}
		}

		/// <summary>
		///  Used to do inline parsing of a path for a guid.
		/// </summary>
		private Guid GetGuidFromMessagePath(string path)
		{
			// The guid is the text between the first and the second path separator, as in Type,
			// separator, guid, separator, and the rest.
			int start = path.IndexOf(SerializedPropertyChange.PathSeparatorChar, 0);
			int end = path.IndexOf(SerializedPropertyChange.PathSeparatorChar, start + 1);

			return new Guid(path.Substring((start + 1), end - (start + 1)));
		}

		/// <summary>
		///  Applies an exposed change to the world's existing exposed object.
		/// </summary>
		private bool ApplyExposedChange(Func<string, BaseExposedDetail> func, string path, object[] value)
		{
			// Anything after '#' is a list command. The part before it has its type and guid
			// segments removed, leaving the property path.
			string[] split = path.Split('#');
			string trimmedPath = split[0];
			int start = trimmedPath.IndexOf(SerializedPropertyChange.PathSeparatorChar, 0);
			int end = trimmedPath.IndexOf(SerializedPropertyChange.PathSeparatorChar, start + 1);

			trimmedPath = trimmedPath.Substring(end + 1);
			string command = split.Length > 1 ? "#" + split[1] : null;
			BaseExposedDetail item = func(trimmedPath);
			if (item == null)
			{
				_logger.Error($"World.ApplyExposedChange: Unable to find matching property for given path:{path}:{trimmedPath}:{value.Length}");
				return false;
			}

			return ApplyExposedChange(item, command, value);
		}

		/// <summary>
		///  Applies an exposed change to the world's corresponding instance.
		/// </summary>
		private bool ApplyExposedChange(BaseExposedDetail item, string command, object[] value)
		{
			if (command == null)
			{
				// Layers in a change value are deserialized against this world before they are
				// stored, so their references resolve.
				if (value[0] is BaseLayer layer)
				{
					layer.Deserialize(this);
				}
				item.SetValue(value[0]);
				return true;
			}
			else if (item is ExposedEventListContainer listContainer && command == "#Add")
			{
				if (value[0] is BaseLayer layer)
				{
					layer.Deserialize(this);
				}
				listContainer.AddInstance(value[0]);
				return true;
			}
			else if (item is ExposedEventListContainer removalContainer && command == "#RemoveAt")
			{
				// RemoveAt takes the index as value[0]. InsertAt takes the index as value[0] and
				// the instance as value[1]. Move takes the from and to indexes as value[0] and
				// value[1].
				removalContainer.RemoveInstanceAt((int) value[0]);
				return true;
			}
			else if (item is ExposedEventListContainer additionContainer && command == "#InsertAt")
			{
				if (value[1] is BaseLayer layer)
				{
					layer.Deserialize(this);
				}

				additionContainer.InsertInstanceAt((int) value[0], value[1]);
				return true;
			}
			else if (item is ExposedEventListContainer containerToMove && command == "#Move")
			{
				containerToMove.Move((int) value[0], (int) value[1]);
				return true;
			}

			_logger.Warning($"World.ApplyExposedChange: Unable to find matching property for given change:{item?.ToString() ?? "<null>"}:{command}:{value.Length}");
			return false;
		}

		/// <summary>
		///  Follows the path segment by segment to the synchronized instance to be changed (an entity, action, clip
		///  or clip group, or a nested path container of one of them) and returns it together with the name of the
		///  target property or method, which is the last segment of the path.
		///
		///  For exposed classes, see <see cref="ExposedPropertyFactory"/> methods.
		/// </summary>
		public ISynchronizedMemberPathSegment GetSynchronizedMemberPathSegment(string path, out string memberName)
		{
			string[] items = path.Split(SerializedPropertyChange.PathSeparatorChar);
			ISynchronizedMemberPathSegment currentSynchronizedMemberPathSegment = null;
			// The first segment names the kind of root object and the second holds its guid.
			if (items[0].Equals("Entity"))
			{
				currentSynchronizedMemberPathSegment = GetEntityByID(new Guid(items[1]));
			}
			else if (items[0].Equals("Action"))
			{
				currentSynchronizedMemberPathSegment = GetLiveActionByID(new Guid(items[1]));
			}
			else if (items[0].Equals("ClipAction"))
			{
				Guid guid = new Guid(items[1]);

				// Clip actions are searched in the stored clips first, including those inside
				// groups, and then in the live clips.
				foreach (IClipPlayer clip in animation.sceneAnimationClips)
				{
					if (clip is AnimationClip animationClip)
					{
						foreach (BaseLayer layer in animationClip.GetLayers())
						{
							if (layer.action.guid == guid)
							{
								currentSynchronizedMemberPathSegment = layer.action;
								break;
							}
						}
					}
					else if (clip is ClipGroup clipGroup)
					{
						foreach (AnimationClip animClip in clipGroup.GetClips())
						{
							foreach (BaseLayer layer in animClip.GetLayers())
							{
								if (layer.action.guid == guid)
								{
									currentSynchronizedMemberPathSegment = layer.action;
									break;
								}
							}
							if (currentSynchronizedMemberPathSegment != null)
							{
								break;
							}
						}
					}

					if (currentSynchronizedMemberPathSegment != null)
					{
						break;
					}
				}

				if (currentSynchronizedMemberPathSegment == null)
				{
					foreach (LiveActorClip liveActorClip in animation.sceneLiveActorClips)
					{
						foreach (BaseLayer layer in liveActorClip.GetLayers())
						{
							if (layer.action.guid == guid)
							{
								currentSynchronizedMemberPathSegment = layer.action;
								break;
							}
						}

						if (currentSynchronizedMemberPathSegment != null)
						{
							break;
						}
					}
				}

				if (currentSynchronizedMemberPathSegment == null)
				{
					_logger.Error($"[Entities|World.PropertyChange] GetSynchronizedMemberPathSegment: unable to action with given guid in scene clips '{path}':'{guid}'.");
				}
			}
			else if (items[0].Equals("BaseClip"))
			{
				var takeGuid = new Guid(items[1]);
				currentSynchronizedMemberPathSegment = (BaseClip) GetClipPlayerByID(takeGuid);
				// The take may be a stored clip player or a live clip.
				if (currentSynchronizedMemberPathSegment        == null) currentSynchronizedMemberPathSegment = GetLiveClipByID(takeGuid);
			}
			else if (items[0].Equals("ClipGroup"))
			{
				currentSynchronizedMemberPathSegment = GetClipGroupByID(new Guid(items[1]));
			}

			if (currentSynchronizedMemberPathSegment == null)
			{
				memberName = null;
				return null;
			}

			// The segments between the guid and the last one walk down through members marked
			// PathContainer, and collections are searched for a matching PathSegment.
			for (int i = 2; i < items.Length - 1; i++)
			{
				// Look for the next segment among the path containers of the current one.
				ISynchronizedMemberPathSegment foundSegment = null;
				foreach (MemberInfo memberInfo in currentSynchronizedMemberPathSegment.GetType().GetAllMembersOfAttribute(typeof(PathContainerAttribute), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
				{
					var memberValue = memberInfo.GetValue(currentSynchronizedMemberPathSegment);
					if (memberValue.GetType().IsCollection())
					{
						foreach (var member in (IEnumerable) memberValue)
						{
							if (member is ISynchronizedMemberPathSegment segment && segment.PathSegment.Equals(items[i]))
							{
								foundSegment = segment;
								break;
							}
						}
					}
					else if (((ISynchronizedMemberPathSegment) memberValue).PathSegment.Equals(items[i]))
					{
						foundSegment = (ISynchronizedMemberPathSegment) memberValue;
					}

					if (foundSegment != null)
					{
						break;
					}
				}

				if (foundSegment == null)
				{
					// A segment that cannot be resolved throws. ApplySyncableChange is not in
					// the call for this step, so the exception reaches the caller of
					// ApplyChange.
					throw new NullReferenceException("Segment failed to resolve into anything '" + items[i] + "'");
				}
				currentSynchronizedMemberPathSegment = foundSegment;
			}

			// The last segment is always the member name, even when there were no path containers
			// to walk.
			memberName = items.Last();
			return currentSynchronizedMemberPathSegment;
		}

		#region Helper Structs

		/// <summary>
		/// These wrappers carry guids in change values, and ConvertAnyGuids resolves them to the
		/// world's instances.
		/// </summary>
		[MessagePackObject(false)]
		public struct ComponentGuid
		{
			[Key(0)] public Guid guid;
			public ComponentGuid(Guid guid)
			{
				this.guid = guid;
			}
		}

		[MessagePackObject(false)]
		public struct EntityGuid
		{
			[Key(0)] public Guid guid;
			public EntityGuid(Guid guid)
			{
				this.guid = guid;
			}
		}

		[MessagePackObject(false)]
		public struct ActionGuid
		{
			[Key(0)] public Guid guid;
			public ActionGuid(Guid guid)
			{
				this.guid = guid;
			}
		}

		[MessagePackObject(false)]
		public struct ClipPlayerGuid
		{
			[Key(0)] public Guid guid;
			public ClipPlayerGuid(Guid guid)
			{
				this.guid = guid;
			}
		}

		#endregion
	}
}
