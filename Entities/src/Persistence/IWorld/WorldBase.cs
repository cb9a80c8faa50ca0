using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.Enumerators;
using Entities.Events;
using static Entities.Events.LiveInputEvents;
using Entities.ExposedDetails;
using Entities.Exceptions;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Helper.Enums;
using Entities.Persistence.Serializer;
using Entities.Persistence.Statistics;
using Entities.Pipeline;
using Entities.Reflection;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using MessagePack;
using Newtonsoft.Json;
using Quaternion = System.Numerics.Quaternion;

namespace Entities.Persistence.IWorld
{
	/// <summary>
	/// The serialized world base. Its keyed members are persisted, while runtime caches, locks,
	/// events and ghost bookkeeping are marked IgnoreMember.
	/// </summary>
	[MessagePackObject(false)]
	public abstract class WorldBase : IWorldOfEntities, IDisposable
	{
		/// <summary>
		/// A tracked property paired with the last value seen for it. That value is overwritten
		/// each time a change is reported.
		/// </summary>
		private sealed class ComponentPropertyValue
		{
			public readonly ComponentReference<EntityComponent> Component = new ComponentReference<EntityComponent>();
			public string PropertyName { get; private set; }
			public object Value { get; set; }

			public ComponentPropertyValue(EntityComponent component, string propertyName, object value)
			{
				Component.SetComponentSilently(component);
				PropertyName = propertyName;
				Value = value;
			}
		}

		public abstract bool TrySyncLiveInputWorld(IWorldOfEntities otherWorld);

		#region CoilPro

		[IgnoreMember]
		private CoilProComponent _cachedCoilProComponent = null;
		[IgnoreMember]
		private long _coilProTargetTimestamp = 0;
		[IgnoreMember]
		private int _coilProAddRequest = 0;
		[IgnoreMember]
		private int _coilProMinimumRequestsBeforeAdd = 29;
		
		/// <summary>
		/// Sets minumum residual charging requests in a row before CoilPro LiveAction and LiveActorClip is added.
		/// </summary>
		/// <param name="value">ColiPro LiveAction is not added if value is set to 0 or lower</param>
		public void SetCoilProMinimumRequests(int value = 0)
		{
			_coilProMinimumRequestsBeforeAdd = value;
		}

		[IgnoreMember]
		private float _coilProAddResidualThreshold = 15f;
		
		public void InitCoilProSettings()
		{
			// This replaces the default of 15 with the "CreateCoilResidualThreshold" setting, and
			// only when this is called.
			_coilProAddResidualThreshold = Jalvorix.Configuration.SettingsManager.Current.GetValue("CreateCoilResidualThreshold", 15);
		}
		
		private void AddCoilProOnInputConnected(long systemTimestamp, TimeLong hardwareTimestamp)
		{
			// No CoilPro is created during recording or while a CoilPro action already exists.
			if (IsRecording)
				return;
			
			if (animation.GetCoilProLiveAction() != null)
				return;
			
			// handle live action request
			// we want to ignore the case when the charging is minimal all the time
			if (_coilProMinimumRequestsBeforeAdd > 0)
			{
				// The counter goes up on every call, including the one that then finds the window
				// expired and resets it to zero. At zero or below the whole gate is skipped and
				// the first qualifying request creates the CoilPro at once.
				_coilProAddRequest++;
				if (systemTimestamp > _coilProTargetTimestamp)
				{
					// the charging is close one, so we can restart we count
					_coilProAddRequest = 0;
					// Each call that arrives after the window has passed resets the count and
					// opens a new window 10,000,000 timestamp units long. The CoilPro is created
					// only once enough further calls land inside that window. For example, with a
					// minimum of 29, the call that opens the window does not count, and the 29th
					// call inside it creates the entity.
					_coilProTargetTimestamp = systemTimestamp + 10000000L;
					return;
				}
				
				// we need a couple reports to create a new CoilPro input
				if (_coilProAddRequest < _coilProMinimumRequestsBeforeAdd)
					return;
				
				// ok, now we want to do it
				_coilProAddRequest = 0;
			}
			
			// With no subscriber nobody would ever set the reset event below, so no CoilPro is
			// created, as in CallSyncInit.
			if (onLiveInput == null)
				return;
			
			// live asset is not added automatically for users, and we create it for them
			Entity coilProEntity = EntityFactory.CreateCoilPro();
				
			_cachedCoilProComponent = coilProEntity.GetComponent<CoilProComponent>();
			var coilProAction = (CoilProLiveAction)_cachedCoilProComponent.CreateNewLiveAction(null);
				
			coilProAction.LastSystemTimestamp = systemTimestamp;
			coilProAction.LastHardwareTimestamp = hardwareTimestamp;
				
			coilProAction.InitializeConstraints("*CoilPro*", _cachedCoilProComponent, null);

			// assume that live action is created recently, and CoilPro packets will come for sure
			coilProAction.NotifyPacketReceived();
			
			// The handler gets the reset event in its arguments and is expected to set it when the
			// application has taken the new asset. The catch sets it too, so a throwing handler
			// does not leave this thread blocked in the Wait below.
			var resetEvent = new ManualResetEventSlim();
			// The handler runs on the thread pool so the application's work is not done on the
			// thread that receives device packets. That receiving thread still waits below until
			// the event is set.
			Task.Run(() =>
			{
				try
				{
					onLiveInput?.Invoke(this, new LiveInputAssetsEventArg(coilProEntity, coilProAction, resetEvent));
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "LiveInput asset invoke is failed for {CoilProEntityName} and {CoilProActionName}", coilProEntity.name, coilProAction.name);
					resetEvent.Set();
				}
			});
			
			// wait until sync operation is done
			resetEvent.Wait();
		}
		
		/// <summary>
		/// Get a CoilPro of the live input in the world.
		/// </summary>
		/// <returns>null - if there is no CoilPro input, or returns CoilPro component</returns>
		[return: MaybeNull]
		public CoilProComponent GetCoilPro()
		{
			// we assume that CoilProInput is the same component as long as it is in the world
			if (_cachedCoilProComponent != null)
				return _cachedCoilProComponent;
			
			List<EntityComponent> components = new List<EntityComponent>();
			
			// try to find the component if previous fetch did not work
			if (Monitor.TryEnter(playbacklock, 500))
			{
				// The snapshot is taken only if the playback lock is free within 500 ms. Otherwise
				// the list stays empty, null is returned and nothing is cached, so a later call
				// tries again.
				components = Indexer.Components.ToList();
				Monitor.Exit(playbacklock);
			}

			foreach (EntityComponent component in components)
			{
				if (component is CoilProComponent asCoilPro)
				{
					_cachedCoilProComponent = asCoilPro;
					return asCoilPro;
				}
			}

			return null;
		}
		
		/// <summary>
		/// Gets a first CoilPro LiveAction from the animation forst.
		/// </summary>
		/// <returns>null - if there is no CoilPro action, or returns CoilPro action</returns>
		[return: MaybeNull]
		public CoilProLiveAction GetCoilProLiveAction()
		{
			return animation.GetCoilProLiveAction();
		}

		/// <summary>
		/// A function that updates CoilProLiveAction for all connected input devices that has CoilPro sensor.
		/// </summary>
		/// <param name="liveInput">a live input device component that is connected right now</param>
		/// <param name="liveAction">a live action associated with the specified live input device</param>
		/// <param name="allowToAddCoilProInput">pass a CoilPro creation event to the application and wait for decision</param>
		internal void UpdateCoilProFromLiveInput(BaseLiveInputComponent liveInput, BaseLiveAction liveAction, bool allowToAddCoilProInput = true)
		{
			if (liveInput is SmartglovesComponent component)
			{
				if (component.IsCoilProAvailable())
				{
					long socketSystemTimestamp = liveAction.LastSystemTimestamp;
					TimeLong socketHardwareTimestamp = liveAction.LastHardwareTimestamp;
					
					// save coilPro ticks to set then when coilPro occurs
					CoilProLiveAction cpAction = GetCoilProLiveAction();
					if (cpAction != null)
					{
						// it may be wrong if there are several messages that came in a different order
						// but for sake of simplicity we ignore this situation as overlapping messages issue is planned to be fixed
						long timestamp = cpAction.LastSystemTimestamp;
						// Max keeps the CoilPro's last timestamp from going backwards when glove
						// packets arrive out of order.
						cpAction.LastSystemTimestamp = Math.Max(socketSystemTimestamp, timestamp);
						
						// mark that we received the last packet from CoilPro Input
						// if CoilPro is stopped working, in several seconds we want to update the UI, i.e. remove it
						cpAction.NotifyPacketReceived();
					}
					else if (allowToAddCoilProInput && component.GetCoilProSensorEmfResidual() < _coilProAddResidualThreshold)
					{
						// try to create a new CoilPro live action for the case when it is new one (i.e. input device is unknown to the current app)
						AddCoilProOnInputConnected(socketSystemTimestamp, socketHardwareTimestamp);
					}
				}
			}
		}

		/// <summary>
		/// Adds CoilPro.Force property to the LiveActorClip layer, if animatable components has CoilPro sensor.
		/// </summary>
		/// <param name="actorClip">an actorClip instance to check</param>
		private void UpdateLiveActorClipWithCoilPro(LiveActorClip actorClip)
		{
			// skip if we have the one paired
			if (actorClip.PairedCoilPro.IsValid && actorClip.HasCoilProLayer())
				return;

			// if there are CoilPro available...
			if (actorClip.pairedSmartgloveLeft.IsValid && actorClip.pairedSmartgloveLeft.component.IsCoilProAvailable()
				&& actorClip.pairedSmartgloveRight.IsValid && actorClip.pairedSmartgloveRight.component.IsCoilProAvailable())
			{
				// ...create a LiveActorClip::CoilPro input
				var arg = new LiveActorClipAddCoilEventArg(actorClip, GetCoilPro().entity, GetCoilProLiveAction());
				OnLiveActorClipAddCoil?.Invoke(this, arg);
			}
		}

		/// <summary>
		/// IK solver is switching to InverseKinematics when arms are straight. To equalize it twice, coilPro InputControlWeight
		/// is requested to be the same when CoilPro input is connected.
		/// </summary>
		/// <param name="actorClip">A live actor clip to be updated.</param>
		/// <param name="dt">a time delta used in transition</param>
		private void ProcessInverseKinematicTransition(LiveActorClip actorClip, float dt)
		{
			if (actorClip.HasCoilProLayer())
			{
				NewtonComponent newtonComponent = actorClip.GetMainTargetNewton();
				if (newtonComponent != null
					&& newtonComponent.entity.TryGetComponent(out KinematicModelComponent kinematicModel)
					&& newtonComponent.TryGetPairedBodyCapture(out var bodyCapture))
				{
					var leftHand = actorClip.pairedSmartgloveLeft.component;
					if(leftHand == null)
						return;

					var rightHand = actorClip.pairedSmartgloveRight.component;
					if(rightHand == null)
						return;

					// The smaller of the two squared glove distances is taken before the square
					// root, so the hand nearer the sensor decides the weight.
					var distance = (float)System.Math.Sqrt(MathF.Min(
						SmartGlovesNewtonRelations.GetWorldSensorDistanceSquared(leftHand),
						SmartGlovesNewtonRelations.GetWorldSensorDistanceSquared(rightHand)));

					// get extra span from the distance since actor's armspan is considered in world distances
					var extraSpan = Mathf.Abs(newtonComponent.actorProfileComponent.armSpan) * 0.5f;

					// The weight goes from 0 to 1 as the closer glove moves from (4.8 - half arm
					// span) to 4.8. For example, an arm span of 1.6 gives extraSpan 0.8 and a
					// range of 4.0 to 4.8, so a distance of 4.4 gives a weight of 0.5. InverseLerp
					// clamps, so a distance below 4.0 gives 0 and one above 4.8 gives 1.
					var isInverse = Mathf.InverseLerp(4.8f - extraSpan, 4.8f, distance);
					kinematicModel.SetInputControlWeight(isInverse);
					
					// While recording, the computed weight is also keyed into the root action at
					// the left glove action's recording time. That lets the weight be played back
					// later.
					if (actorClip.isRecording)
					{
						var rootAction = actorClip.GetRootAction();
						if (rootAction != null)
						{
							var recordingTime = actorClip.liveSmartgloveLeftAction.action.GetRecordingLocalTime();
							// The left glove action is read without a null check. A left glove is
							// already known to be paired here, because leftHand was checked above.
							rootAction.KeyProperty(recordingTime, kinematicModel.InputControlWeight, kinematicModel, "*MainTarget*", nameof(kinematicModel.InputControlWeight));
						}
					}
				}
			}
		}

		/// <summary>
		/// Stops recording CoilPro input for InputControlWeight
		/// </summary>
		/// <param name="actorClip">A live actor clip to be updated.</param>
		protected void StopRecordingForLiveClipWithCoilPro(LiveActorClip actorClip)
		{
			// This removes the InputControlWeight curve that ProcessInverseKinematicTransition
			// keyed during recording. It uses the same "*MainTarget*" path and property name, so
			// both places must stay in step.
			if (actorClip.HasCoilProLayer() && actorClip.GetMainTargetNewton().entity.TryGetComponent(out KinematicModelComponent kinematicModel))
			{
				TimeAction rootAction = actorClip.GetRootAction();
				if(rootAction != null)
					rootAction.RemoveCurveForProperty(kinematicModel, "*MainTarget*", nameof(kinematicModel.InputControlWeight));
			}
		}
		
		/// <summary>
		/// Adds CoilPro.Force property to the LiveActorClip layer, if animatable components has CoilPro sensor.
		/// </summary>
		/// <param name="actorClip">an actorClip instance to check</param>
		/// <param name="bundleCommands">a List of change commands</param>
		private void UpdateLiveActorClipPairingWithCoilPro(LiveActorClip actorClip, List<object> bundleCommands)
		{
			// skip if we have the one paired
			if (actorClip.PairedCoilPro.IsValid && actorClip.HasCoilProLayer())
				return;

			// if there are CoilPro available...
			if (actorClip.pairedSmartgloveLeft.IsValid && actorClip.pairedSmartgloveLeft.component.IsCoilProAvailable()
				&& actorClip.pairedSmartgloveRight.IsValid && actorClip.pairedSmartgloveRight.component.IsCoilProAvailable())
			{
				// ...create a LiveActorClip::CoilPro input
				actorClip.SetCoilProReferences(GetCoilPro(), GetCoilProLiveAction(), bundleCommands);
				actorClip.CreateCoilProLayer(bundleCommands);
			}
		}
		#endregion

		[MessagePack.IgnoreMember]
		public readonly object playbacklock = new object();
		/// <summary>
		/// One frame at 30 updates per second, about 0.0333 seconds.
		/// </summary>
		public const float UPDATE_DT = 1f / 30f;

		#region EventHandlers

		public event EventHandler<Entity> onEntityRemoved;
		public event EventHandler<IComponentReference> onComponentReferenceUpdated;
		public event EventHandler<ComponentPropertyChangedEvent> OnComponentPropertyValueChanged;
		public event EventHandler<LiveInputAssetsEventArg> onLiveInput;
		public event EventHandler<PairStatusEventArgs> onPairStatusUpdated;
		public event EventHandler<ActiveClipEventArgs> onSetActiveClip;
		public event EventHandler<ActiveClipEventArgs> onClearActiveClip;
		public event EventHandler<LiveActorClipAddCoilEventArg> OnLiveActorClipAddCoil;
		public event EventHandler<LiveActorClipRemoveCoilEventArg> OnLiveActorClipRemoveCoil; 
		public event EventHandler onWorldUpdated;

		#endregion


		#region IWorld Implementation
		/// <summary>
		/// List of entities in this world that don't have a parent (Doesn't include prefab root entities).
		/// </summary>
		[Key("RootEntities")] public EventList<Entity> RootEntities { get; set; } = new EventList<Entity>();

		[IgnoreMember]
		protected long updateTicks { get; set; }

		[IgnoreMember]
		protected bool IsRecording { get; set; }

		[IgnoreMember]
		public TimeLong lastPlaybackUpdateTime { get; protected set; } = TimeLong.zero;

		/// <summary>
		/// Name of the world.
		/// </summary>
		[Key("Name")]
		public string Name { get; set; }

		[Key("LACSSceneObjects")]
		public WorldAnimationContainer animation { get; set; }

		/// <summary>
		/// Index of [Entity] and [EntityComponent]
		/// </summary>
		[IgnoreMember]
		public WorldIndexer Indexer { get; set; }
		
		#endregion

		[IgnoreMember]
		public int RunningPipeline { get; protected set; }

		/// <summary>
		/// Values of RunningPipeline, which counts the pipeline passes in progress.
		/// </summary>
		public static class Pipeline
		{
			public const int Inactive = 0;
		}


		/// <summary>
		/// Get all entities from the world hierarchy
		/// </summary>
		[IgnoreDataMember]
		public IReadOnlyList<Entity> Entities => RootEntities;

		/// <summary>
		/// A wrapper to get world's current active clip. It's null if clip is disabled mode (a world accepts LiveInput clips).
		/// </summary>
		[IgnoreMember]
		public IClipPlayer activeClip => animation.activeClipReference;

		/// <summary>
		/// Live time of the world timeline
		/// </summary>
		[Key("Time")]
		public Time liveInputWorldTimeLegacy { set { liveInputWorldTime.SetTicks(value.GetTicks()); } }

		[Key("TimeLong")]
		public TimeLong liveInputWorldTime { get; set; }

		[IgnoreMember] public LiveDataStatisticsManager liveDataStatistics { get; set; }

		
		/// <summary>
		/// Event handler registry to handle all events that requires calling accordingly to live timeline.
		/// </summary>
		[IgnoreMember]
		private readonly EventFire _eventQueue = new EventFire();

		protected void FireEvents(TimeLong currentTime)
		{
			_eventQueue.Fire(currentTime);
		}

		public void FireInTheEndOfPipeline(Action<TimeLong> action)
		{
			_eventQueue.Register(action);
		}

		public void FireCurrentEventQueue(TimeLong currentTime)
		{
			FireEvents(currentTime);
		}

		public void FireCurrentEventQueue()
		{
			FireEvents(lastPlaybackUpdateTime);
		}

		/// <summary>
		/// Stores the tracked properties and their old values, in order to send fine-grained notifications when actual
		/// values are changed
		/// </summary>
		[IgnoreMember] private Dictionary<int, ComponentPropertyValue> _trackedComponentProperties = null;

		/// <summary>
		/// Registers to the updates of the given component property. Should be followed with an
		/// UnRegisterComponentPropertyValueChange call when no longer interested, to avoid memory leaks
		/// </summary>
		/// <param name="component"></param>
		/// <param name="propertyName"></param>
		/// <returns></returns>
		public int RegisterComponentPropertyValueChange(EntityComponent component, string propertyName)
		{
			if (_trackedComponentProperties == null)
			{
				_trackedComponentProperties = new Dictionary<int, ComponentPropertyValue>();
			}

			var key = GetComponentPropertyChangeKey(component, propertyName);
			// The value at registration time becomes the baseline, so the first notification comes
			// only after a later change.
			if (!_trackedComponentProperties.ContainsKey(key))
			{
				object value = DeepAccessorFactory.Create(component, propertyName)?.GetValue();
				var propertyValue = new ComponentPropertyValue(component, propertyName, value);
				_trackedComponentProperties.Add(key, propertyValue);
			}

			return key;
		}

		public void UnRegisterComponentPropertyValueChange(EntityComponent component, string propertyName)
		{
			var key = GetComponentPropertyChangeKey(component, propertyName);
			UnRegisterComponentPropertyValueChange(key);
		}

		/// <summary>
		/// Unsubscribe from value change updates.
		/// </summary>
		/// <param name="changeId"></param>
		public void UnRegisterComponentPropertyValueChange(int changeId)
		{
			if (_trackedComponentProperties == null)
				return;

			if (_trackedComponentProperties.ContainsKey(changeId))
			{
				_trackedComponentProperties.Remove(changeId);
			}
			// The dictionary is dropped when empty so the per-frame check returns at once.
			if (_trackedComponentProperties.Count == 0)
			{
				_trackedComponentProperties = null;
			}
		}
		
		public void RemoveAllComponentPropertyValueChange()
		{
			if (_trackedComponentProperties != null)
			{
				_trackedComponentProperties.Clear();
				_trackedComponentProperties = null;
			}
		}

		private int GetComponentPropertyChangeKey(EntityComponent component, string propertyName)
		{
			// A component and property pair always maps to the same key. Registering it twice
			// therefore returns the same key and keeps one entry, and one unregister removes it
			// for every caller.
			return $"{component.guid}_{propertyName}".GetHashCode();
		}

		private void ProcessComponentPropertyChanges()
		{
			if (_trackedComponentProperties == null)
				return;
			
			List<int> deletionKeys = null;
			foreach (var componentPropertyPair in _trackedComponentProperties)
			{
				ComponentPropertyValue propertyValue = componentPropertyPair.Value;
				// Entries whose component is no longer valid are collected and removed after the
				// loop, because the dictionary cannot change while it is being enumerated.
				if (!propertyValue.Component.IsValid)
				{
					deletionKeys ??= new List<int>();
					deletionKeys.Add(componentPropertyPair.Key);
					continue;
				}
				
				IDeepAccessor accessor = DeepAccessorFactory.Create(propertyValue.Component.component, propertyValue.PropertyName);

				// An accessor that cannot be created leaves the entry in place without notifying.
				// It is tried again every frame.
				if (accessor != null)
				{
					object newValue = accessor.GetValue();
					if (CheckForComponentPropertyValueChange(propertyValue.Value, newValue))
					{
						propertyValue.Value = newValue;
						var key = GetComponentPropertyChangeKey(propertyValue.Component.component, propertyValue.PropertyName);
						OnComponentPropertyValueChanged?.Invoke(this, new ComponentPropertyChangedEvent(key, propertyValue.Component.component, propertyValue.PropertyName, newValue));
					}
				}
			}

			if (deletionKeys != null)
			{
				foreach (var deletionKey in deletionKeys)
				{
					_trackedComponentProperties.Remove(deletionKey);
				}
			}
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private bool CheckForComponentPropertyValueChange(object value, object newValue)
		{
			// Floats count as changed only when they differ by more than 0.0001. Enums are
			// compared through their integer value. Any other value type throws, so only these
			// types can be tracked.
			return newValue switch
			{
				float f => Mathf.Abs(f - (float) value) > 0.0001f,
				int i => i != (int) value,
				bool b => b != (bool) value,
				Vector3 vector3 => vector3 != (Vector3) value,
				Enum enum1 => (int) Convert.ChangeType(newValue, enum1.GetTypeCode()) != (int) value,
				_ => throw new ArgumentOutOfRangeException(newValue.GetType().Name)
			};
		}

		#region LiveClipEvents

		public void RemoveActiveClip()
		{
			lock (playbacklock)
				ClearActiveClip();

			// Face mesh visibility is updated outside the playback lock, after the active clip has
			// changed.
			UpdateFaceMeshVisibility();
		}



		public void SetActiveClip(IClipPlayer clip)
		{
			if (clip == null)
				throw new ArgumentNullException(nameof(clip));

			// Setting the clip that is already active does nothing, so the enter and leave
			// callbacks are not fired again.
			if (activeClip == clip)
				return;
			
			lock (playbacklock)
			{
				// ClearActiveClip notifies the live clips that they have entered, and the next
				// call notifies them that they have left. Either way the live clips end up left
				// while a clip is active.
				ClearActiveClip();

				NotifyLiveClipOnLeave();
				
				// Cashing the arrays
				foreach (AnimationClip innerClip in clip.GetClips())
				{
					innerClip.OnClipEnter();
				}

				animation.activeClipReference = clip;
				onSetActiveClip?.Invoke(this, new ActiveClipEventArgs(activeClip));
			}

			UpdateFaceMeshVisibility();
		}

		protected void NotifyLiveClipOnEnter()
		{
			foreach (LiveActorClip liveActorClip in animation.sceneLiveActorClips)
			{
				liveActorClip.OnClipEnter();
			}
		}

		protected void NotifyLiveClipOnLeave()
		{
			foreach (LiveActorClip liveActorClip in animation.sceneLiveActorClips)
			{
				liveActorClip.OnClipLeave();
			}
		}

		private void ClearActiveClip()
		{
			if (activeClip == null) return;

			IClipPlayer previousClip = activeClip;

			foreach (AnimationClip clip in activeClip.GetClips())
			{
				clip.OnClipLeave();
			}

			// The reference is cleared before the live clips are entered, so they start with no
			// active clip.
			animation.activeClipReference = null;

			// We need to cache the clip references.
			NotifyLiveClipOnEnter();

			onClearActiveClip?.Invoke(this, new ActiveClipEventArgs(previousClip));
		}

		/// <summary>
		/// Updates Newton FaceMesh visibility or clears it once all one of the Newton's is paired to a face input
		/// </summary>
		private void UpdateFaceMeshVisibility()
		{
			if (animation.activeClipReference != null && animation.activeClipReference.HasClips())
			{
				foreach (AnimationClip clip in animation.activeClipReference.GetClips())
				{
					if (clip is ActorClip actorClip)
					{
						NewtonComponent newton = actorClip.GetMainTargetNewton();
						
						// reset pose is required when face input is disconnected
						if (newton != null && !newton.IsUnpairedLiveInputGhost())
						{
							// The pose reset is requested and checked at once, which drops a face
							// pose left behind by a face input that has since been unpaired.
							// Ghosts are skipped.
							newton.RequestResetToStraightPose();
							newton.CheckForResetToStraightPose();
							newton.SetShowNewtonFace(actorClip.HasFaceLayer());
						}
					}
				}
			}
			else
			{
				foreach (Entity entity in RootEntities)
				{
					NewtonComponent newton = entity.GetComponent<NewtonComponent>();
					
					// reset pose is required when face input is disconnected
					if(newton != null && !newton.IsUnpairedLiveInputGhost())
					{
						newton.RequestResetToStraightPose();
						newton.CheckForResetToStraightPose();
						newton.SetShowNewtonFace(newton.IsPairedToFaceCapture(false));
					}
				}
			}
		}
		#endregion


		#region WorldGettersSetters

		/// <returns>Could be an Action for Previewing Clip or Live Clip. Returns null, if there is no such action.</returns>
		[return: MaybeNull]
		public BaseAction GetActionById(Guid guid)
		{
			IEnumerable<AnimationClip> enumerable = from x in animation.sceneAnimationClips from e in x.GetClips() select e;
			BaseAction action = GetLiveActionByID(guid);
			return action ?? (from x in enumerable
				from e in x.GetLayers()
				where e.action != null && e.action.guid == guid
				select e
				).FirstOrDefault()
				?.action;
		}

		/// <returns>If none LiveAction exists for the given [Guid]</returns>
		[return: MaybeNull]
		public BaseLiveAction GetLiveActionByID(Guid guid)
		{
			foreach (BaseLiveAction action in animation.sceneLiveActions)
			{
				if (action.guid == guid)
					return action;
			}
			return null;
		}
		
		/// <returns>The first from the list of LiveAction that have the specified DeviceID.</returns>
		[return: MaybeNull]
		public BaseLiveAction GetLiveActionByDeviceID(string deviceID)
		{
			int length = animation.sceneLiveActions.Count;
			for (int i = 0; i < length; i++)
			{
				if (animation.sceneLiveActions[i].DeviceID == deviceID)
				{
					return animation.sceneLiveActions[i];
				}
			}
			return null;
		}

		/// <returns>Given types must be a type of live action. if none LiveAction exists for the given [Guid], Or the LiveAction is not the given type.</returns>
		[return: MaybeNull]
		public T GetLiveActionByID<T>(Guid guid) where T : BaseLiveAction
		{
			return GetLiveActionByID(guid) as T;
		}
		
		/// <returns>Could be an Action for Previewing Clip or Live Clip. Returns null, if there is no such action.</returns>
		[return: MaybeNull]
		public BaseLiveAction FindLiveActionFor(AnimatableComponent animatable)
		{
			return FindLiveActionFor<BaseLiveAction>(animatable);
		}

		[return: MaybeNull]
		public BaseClip FindClipFor(AnimatableComponent animatable)
		{
			lock (playbacklock)
			{
				if (TryGetActiveClip(out var activeClip))
				{
					return activeClip.GetClips().FirstOrDefault(e => e.mainTarget.component == animatable);
				}
				else
				{
					return animation.sceneLiveActorClips.FirstOrDefault(e => e.mainTarget.component == animatable);
				}
			}
		}
		
		[return: MaybeNull]
		public ActionType FindLiveActionFor<ActionType>(AnimatableComponent animatable) where ActionType : BaseLiveAction
		{
			if (animatable == null) throw new ArgumentNullException("WorldBase:FindLiveActionFor: Given animatable cannot be null");
			return (ActionType)animation.FindLiveActionFor(animatable);
		}

		/// <summary>
		/// Same as [World::Remove(Entity)], but will automatically route based on the given [ISceneElement]
		/// </summary>
		/// <param name="sceneElement"></param>
		/// <exception cref="Exception"></exception>
		public void Remove(ISceneElement sceneElement)
		{
			switch (sceneElement)
			{
				case Entity ent:
					Remove(ent);
					break;
				case BaseLiveAction action:
					Remove(action);
					break;
				case IClipPlayer clipPlayer:
					Remove(clipPlayer);
					break;
				case LiveActorClip clip:
					Remove(clip);
					break;
			}
		}
		
		/// <summary>
		/// Removes an [Entity] from the world.
		/// </summary>
		public void Remove(Entity entity)
		{
			entity.RemoveFromWorld();
			
			Indexer?.DeIndexEntity(entity);
			
			// Only root entities raise the removal event. Any entity is taken out of the index.
			if(RootEntities.Contains(entity))
			{
				RootEntities.Remove(entity);
				onEntityRemoved?.Invoke(this, entity);
			}
		}

		/// <summary>
		/// Removes an [InputLiveAction] from the world.
		/// </summary>
		public void Remove(BaseLiveAction liveAction)
		{
			if (animation.sceneLiveActions.Contains(liveAction))
			{
				// Only actions that have a ghost also remove the ghost's live clip, the ghost
				// entity and both dictionary entries. The ghost dictionary must hold the device
				// ID, or the indexer throws.
				if (_baseLiveActionProductDictionary.TryGetValue(liveAction, out BaseLiveInputComponent liveInputComponent))
				{
					if (TryGetLiveActorClip(_ghostInputConnectedDictionary[liveInputComponent.DeviceID], out LiveActorClip liveActorClip))
					{
						Remove(liveActorClip);
					}
					_baseLiveActionProductDictionary.Remove(liveAction);
					Remove(_ghostInputConnectedDictionary[liveInputComponent.DeviceID].entity.root);
					_ghostInputConnectedDictionary.Remove(liveInputComponent.DeviceID);
				}
				animation.sceneLiveActions.Remove(liveAction);
			}
		}

		/// <summary>
		/// Removes an [AnimationClip] from the world.
		/// </summary>
		public void Remove(AnimationClip clip)
		{
			animation.Remove(clip);
			if (activeClip == clip)
				RemoveActiveClip();
		}

		/// <summary>
		/// Removes an [ClipGroup] from the world.
		/// </summary>
		public void Remove(IClipPlayer clip)
		{
			animation.Remove(clip);
			if (activeClip == clip)
				RemoveActiveClip();
		}

		/// <summary>
		/// Removes an [LiveActorClip] from the world.
		/// </summary>
		public void Remove(LiveActorClip clip)
		{
			lock (playbacklock)
			{
				if (animation.sceneLiveActorClips.Contains(clip))
					animation.sceneLiveActorClips.Remove(clip);
			}

			UpdateFaceMeshVisibility();
		}

		public void Add(ISceneElement sceneElement)
		{
			switch (sceneElement)
			{
				case Entity entity:
					AddEntityAsRoot(entity);
					break;
				case BaseLiveAction action:
					AddLiveAction(action);
					break;
				case IClipPlayer clipPlayer:
					AddClipPlayer(clipPlayer);
					break;
				case LiveActorClip actorClip:
					AddLiveClip(actorClip);
					break;
			}
		}

		/// <summary>
		/// Adds an [Entity] to the world. Generates unique ID for the [Entity] and it's [EntityComponent]'s to avoid conflicts.
		/// </summary>
		public void AddEntityAsRoot(Entity entity)
		{
			if (!RootEntities.Contains(entity))
			{
				// A new root whose GUID is already indexed throws before any entity is touched.
				if (Indexer != null && Indexer.GetEntity(entity.guid) != null)
					throw new Exception($"An entity with same GUID is already present in the world:{entity.name}:{entity.guid}:{GetEntityByID(entity.guid)}");

				// Every entity in the hierarchy is assigned to this world before the root is
				// added.
				foreach (Entity e in new AllEntitiesInHierarchyEnumerable(entity))
				{
					e.SetWorld(this);
				}

				RootEntities.Add(entity);
				entity.SetParent(null);
			}
		}

		public void AddLiveAction(BaseLiveAction action)
		{
			if (!animation.sceneLiveActions.Contains(action))
				animation.sceneLiveActions.Add(action);
		}
		
		public void AddClipPlayer(IClipPlayer clipPlayer)
		{
			switch (clipPlayer)
			{
				case AnimationClip clip:
					animation.AddAnimationClip(clip);
					break;
				case ClipGroup group:
					animation.AddAnimationClipGroup(group);
					break;
			}
		}

		public void AddLiveClip(LiveActorClip clip)
		{
			lock (playbacklock)
				if (!animation.sceneLiveActorClips.Contains(clip))
					animation.sceneLiveActorClips.Add(clip);
		}

		/// <returns>[IClipPlayer] from the world with given [Guid]. Otherwise null. Could be Preview Clip or ClipGroup. See also: [GetClipGroupByID] and [GetTakeByID]</returns>
		[return: MaybeNull]
		public IClipPlayer GetClipPlayerByID(Guid guid)
		{
			foreach (IClipPlayer currentGuid in animation.sceneAnimationClips)
			{
				if (currentGuid.guid == guid)
					return currentGuid;
				if (!(currentGuid is ClipGroup group))
					continue;
				foreach (IClipPlayer variant in group.GetClips())
				{
					if (variant.guid == guid)
						return variant;
				}
			}

			return null;
		}

		/// <returns>[AnimationClip] from the world with given [Guid]. Otherwise null.</returns>
		[return: MaybeNull]
		public AnimationClip GetAnimationClipByID(Guid guid)
		{
			return GetTakeByID<AnimationClip>(guid);
		}

		/// <returns>[ClipGroup] from the world with given [Guid]. Otherwise null.</returns>
		[return: MaybeNull]
		public ClipGroup GetClipGroupByID(Guid guid)
		{
			foreach (IClipPlayer currentGuid in animation.sceneAnimationClips)
			{
				if (currentGuid.guid == guid)
					return currentGuid as ClipGroup;
			}

			return null;
		}

		/// <returns>A child [AnimationClip] from the [ClipGroup] from the world with given [Guid]. Otherwise Null.</returns>
		[return: MaybeNull]
		public AnimationClip GetClipGroupInnerClipByID(Guid guid)
		{
			return GetDependencyClip(guid);
		}

		[return: MaybeNull]
		private AnimationClip GetDependencyClip(Guid guid)
		{
			foreach (AnimationClip take in animation.baseSceneGroupAnimationClips.Cast<AnimationClip>())
			{
				if (take.guid == guid)
					return take;
			}

			return null;
		}


		/// <returns>[TClip] from the world with given [Guid]. Otherwise null.</returns>
		[return: MaybeNull]
		public TClip GetTakeByID<TClip>(Guid guid) where TClip : IClipPlayer
		{
			return (TClip) GetClipPlayerByID(guid);
		}

		/// <returns>[LiveActorClip] from the world with given [Guid]. Otherwise null.</returns>
		[return: MaybeNull]
		public LiveActorClip GetLiveClipByID(Guid guid)
		{
			foreach (LiveActorClip liveActor in animation.sceneLiveActorClips)
			{
				if (liveActor.guid == guid)
					return liveActor;
			}

			return null;
		}
		#endregion

		/// <summary>
		/// Syncs live input into the world via cloning the world and overwriting the original world, 
		/// with new unique IDs for every entity and component that doesn't have an exact match.
		/// 
		/// This avoids command target collide with currently playing clip.
		/// </summary>
		public void SyncCopyWithChangedIDsWithoutPipeline(World world)
		{
			World clone = WorldSerializer.Clone(world);
			clone.ChangeAllIds();
			SyncWithoutPipeline(clone);
		}

		/// <summary>
		/// Syncs live input into the world via cloning the world and overwriting the original world, 
		/// while keeping IDs of all entities and components the same.
		/// 
		/// This may cause command targets to collide with currently playing clip.
		/// </summary>
		public void SyncCopyWithoutPipeline(World world)
		{
			SyncWithoutPipeline(WorldSerializer.Clone(world));
		}

		/// <summary>
		/// Clears all entities, components and animation in the world.
		/// </summary>
		public virtual void ClearWorld()
		{
			// RemoveActiveClip comes first so the clip's leave callbacks run before its entities
			// and animation are cleared.
			RemoveActiveClip();
			_cachedCoilProComponent = null;
			lock (playbacklock)
			{
				foreach (Entity entity in RootEntities)
				{
					// Removal listeners are told about each root before the list is cleared.
					// Entities below a root get no event of their own.
					onEntityRemoved?.Invoke(this, entity);
				}

				RootEntities.Clear();
				animation.Clear();
				_eventQueue.Clear();
				Indexer.Cleanup();
			}
		}

		public const int UPDATE_WORLD_STOPWATCH_KEY = 1847672499;
		
		protected void UpdateTimeForPlayback(TimeLong time)
		{
			StopWatchManager.instance.BeginStopwatch(UPDATE_WORLD_STOPWATCH_KEY);

			// With no active clip every live actor clip is played. With an active clip the live
			// clips are put in the background and only the active clip plays.
			if (activeClip == null)
			{
				bool isCoilProConnected = GetCoilPro() != null;
				bool coilProProcessedByAction = false;
				foreach (LiveActorClip actorClip in animation.sceneLiveActorClips)
				{
					NewtonComponent newton = actorClip.newton.component;
					if(newton == null)
						continue;
					
					bool isEditingProfile = newton.actorProfileComponent?.IsEditProfileMode ?? false;

					if (newton.humanoidComponent != null)
					{
						HumanoidPoseProcessor poseProcessor = newton.PoseProcessor;
						// Pose changes are not applied while the actor's profile is being edited
						// or calibrated, but the transform timeout still runs every frame.
						if (!isEditingProfile && !newton.isCalibrationInProgress)
						{
							poseProcessor.ApplyChangesToTransformComponents();
							newton.CheckForResetToStraightPose();
						}
						poseProcessor.UpdateTransformsTimeout(0.01f);
					}
					
					// update CoilPro value
					if (isCoilProConnected)
					{
						UpdateLiveActorClipWithCoilPro(actorClip);
						coilProProcessedByAction |= actorClip.HasCoilProLayer();
					}
					

					actorClip.SetInBackgroundState(false);
					actorClip.PlaybackAnimationPass(time);
				}

				// update CoilPro value from live actions
				if (isCoilProConnected && !coilProProcessedByAction)
				{
					// it is needed when updating CoilPro data that are directly embedded into the User.Trackers.Force property
					GetCoilProLiveAction()?.PlaybackCurvesFor(GetCoilPro());
				}
			}
			else
			{
				foreach (LiveActorClip actorClip in animation.sceneLiveActorClips)
				{
					actorClip.SetInBackgroundState(true);
				}

				activeClip.PlaybackAnimationPass(time);
			}

			// Retargeting runs after playback so custom characters follow this frame's poses.
			UpdateAllRetargetedCustomCharacters();
			updateTicks = Stopwatch.GetTimestamp();
			// Listeners are notified before property changes are checked. Values that listeners
			// change are therefore reported in this same frame.
			onWorldUpdated?.Invoke(this, null);
			
			// IMPORTANT: this should come at the end, after any changes in the world application is notified about
			ProcessComponentPropertyChanges();

			StopwatchEntry currentWorldStopwatch = StopWatchManager.instance.EndStopwatch(UPDATE_WORLD_STOPWATCH_KEY);
			// The stopwatch key must match the BeginStopwatch call at the top of the method.
			liveDataStatistics?.ReportWorldUpdate(currentWorldStopwatch.GetAverageTime(), currentWorldStopwatch.GetHitsPerSecond());
		}

		public void MergeAnimation(IWorldOfEntities otherWorld)
		{
			var allEntities = new List<Entity>(new AllEntitiesInWorldEnumerable(this));
			int mergeCount = 0;

			foreach (var otherEntity in otherWorld.Entities)
			{
				// Roots are matched by name, then by the name of their first child. The merge
				// throws before changing anything if none match.
				var entity = allEntities.Find(e => e.name == otherEntity.name);
				if (entity == null && otherEntity.childCount > 0)
				{
					var childEntity = otherEntity.children[0];
					entity = allEntities.Find(e => e.name == childEntity.name);
					if (entity != null)
						++mergeCount;
				}
				else if (entity != null)
					++mergeCount;
			}

			if (mergeCount == 0)
				throw new Exception("MergeAnimation failed to find any root to be merged, skip operation!");

			// The count of removed curves is kept but not reported.
			int mergeFailCount = 0;
			if (otherWorld is WorldBase worldBase)
			{
				foreach (AnimationClip clip in worldBase.animation.sceneAnimationClips)
				{
					foreach (BaseLayer layer in clip.GetLayers())
					{
						if (!(layer is BaseTimeActionLayer timeActionLayer))
							continue;

						var action = timeActionLayer.typedAction;
						// All curves are loaded first so the path list below is complete.
						action.curves.GetAllCurves();// ensure all curve is loaded

						foreach (var path in action.baseCurves.paths)
						{
							StringUtils.SplitPath(path, out string targetName, out string componentPath, '|');
							bool isPathResolved = false;
							foreach (var entity in Entities)
							{
								var animatable = entity.GetComponentInChildren<AnimatableComponent>();
								if (animatable != null && animatable.ResolvePath(componentPath) != null)
								{
									isPathResolved = true;
									break;
								}
							}

							// Curves whose component path resolves on no root here are removed
							// from the incoming clip before it is added.
							if (!isPathResolved)
							{
								action.curves.RemoveCurveIfExists(path);
								++mergeFailCount;
							}
						}
					}
				}
				
				animation.AddAnimationClips(worldBase.animation.sceneAnimationClips);
			}
		}
		
		/// <summary>
		/// Syncs the entities & components into this world from the given [IWorldOfEntities] World.
		/// </summary>
		public void SyncWithoutPipeline(IWorldOfEntities otherWorld)
		{
			var otherWorldEntities = new List<Entity>(new AllEntitiesInWorldEnumerable(otherWorld));
			List<Tuple<Entity, Entity>> rootsModified = new List<Tuple<Entity, Entity>>();

			// Collect Entity Addition/Sync
			foreach (Entity otherEntity in otherWorldEntities)
			{
				Entity theirEntity = GetEntityByID(otherEntity.guid);
				if (theirEntity != null)
				{
					rootsModified.Add(new Tuple<Entity, Entity>(theirEntity, otherEntity));
				}
				else
				{
					// A new child is moved in only when its parent already exists here. Children
					// whose parent does not exist are skipped.
					if (otherEntity.parent != null)
					{
						Entity parent = GetEntityByID(otherEntity.parent.guid);

						// Add Missing child, if parent exists
						if (parent != null)
						{
							// The entity is taken out of its source world and added as a root
							// before it is parented. AddEntityAsRoot sets it to this world and
							// clears its parent.
							otherEntity.world.Remove(otherEntity);
							AddEntityAsRoot(otherEntity);
							otherEntity.SetParent(parent);
						}
					}
					else
					{
						AddEntityAsRoot(otherEntity);
					}
				}
			}

			// Apply Component Sync
			foreach (Tuple<Entity, Entity> tuple in rootsModified)
			{
				Entity ours = tuple.Item1;
				Entity theirs = tuple.Item2;
				ours.SyncComponents(theirs);
			}

			if (otherWorld is WorldBase otherWorldBase)
			{
				animation.AddAnimationClips(otherWorldBase.animation.sceneAnimationClips);
				animation.sceneLiveActions.AddRange(otherWorldBase.animation.sceneLiveActions);
				// Actions and live actor clips are appended without a duplicate check.
				animation.sceneLiveActorClips.AddRange(otherWorldBase.animation.sceneLiveActorClips);
				// Actions and Clips and LACS(Live Actor Clips) dont have parent-ship like entities, so we need to add all of them independently.
			}
		}

		/// <summary>
		/// Regenerates all [Entity] and [EntityComponent] ID's
		/// </summary>
		public void ChangeAllIds()
		{
			foreach (Entity entity in new AllEntitiesInWorldEnumerable(this))
			{
				entity.SetWorld(this);
				UpdateEntityId(entity, GuidFactory.GenerateUniqueGuid());
				// The component cache is rebuilt as each component gets its new ID.
				entity.CacheClearComponents();
				foreach (EntityComponent component in entity.components)
				{
					UpdateComponentId(component, GuidFactory.GenerateUniqueGuid());
					entity.CacheAddComponent(component);
				}
			}

			foreach (AnimationClip clip in animation.sceneAnimationClips)
			{
				clip.ChangeId(GuidFactory.GenerateUniqueGuid());
			}

			foreach (BaseLiveAction action in animation.sceneLiveActions)
			{
				action.ChangeId(GuidFactory.GenerateUniqueGuid());
			}
		}

		public void IndexHierarchy(Entity entity)
		{
			Indexer?.IndexEntityHierarchy(entity);
		}

		public virtual void OnDeserialize()
		{

		}

		/// <returns>The current time, as far live time relative to the start of clip.</returns>
		public float GetCurrentTimeSeconds()
		{
			// With a playable active clip this is the last playback time. Otherwise it is the live
			// world time.
			return TryGetActiveClip(out var activeClip) ? lastPlaybackUpdateTime.GetSeconds() : liveInputWorldTime.GetSeconds();
		}

		public bool TryGetActiveClip(out IClipPlayer activeClip)
		{
			activeClip = this.activeClip;
			// An active clip that has no clips counts as none.
			return activeClip != null && activeClip.HasClips();
		}

		[return: MaybeNull]
		public SceneElement GetSceneElementByID(Guid guid)
		{
			Entity entity = GetEntityByID(guid);
			if (entity != null)
				return entity;

			ClipGroup tClip = GetClipGroupByID(guid);
			if (tClip != null)
				return tClip;

			AnimationClip clip = GetTakeByID<AnimationClip>(guid);
			if (clip != null)
				return clip;

			LiveActorClip liveActorClip = GetLiveClipByID(guid);
			if (liveActorClip != null)
				return liveActorClip;
			
			BaseAction liveAction = GetLiveActionByID(guid);
			if (liveAction != null)
				return liveAction;

			return null;
		}

		/// <returns>Entity with all of it's components if exists, if not returns null.</returns>
		[return: MaybeNull]
		public Entity GetEntityByID(Guid id)
		{
			return Indexer.GetEntity(id);
		}

		/// <returns>Component belong to an Entity if exists, if not returns null.</returns>
		[return: MaybeNull]
		public EntityComponent GetComponentByID(Guid id)
		{
			return Indexer.GetComponent(id);
		}

		[return: MaybeNull]
		public T GetComponentByID<T>(Guid id) where T : EntityComponent
		{
			return GetComponentByID(id) as T;
		}

		public void ResolveWorldDependencies()
		{
			foreach (Entity x in new AllEntitiesInWorldEnumerable(this))
			{
				x.ResolveDependencies();
			}

			foreach (BaseLiveAction action in animation.sceneLiveActions)
			{
				action.ResolveDependencies(this);
			}

			foreach (IClipPlayer clipPlayer in animation.sceneAnimationClips)
			{
				foreach (AnimationClip layerOwner in clipPlayer.GetClips())
				{
					layerOwner.ResolveDependencies(this);
				}
			}

			foreach (LiveActorClip item in animation.sceneLiveActorClips)
			{
				item.ResolveDependencies(this);
			}

			if (activeClip != null)
			{
				foreach (AnimationClip activeClip in activeClip.GetClips())
				{
					activeClip.OnClipEnter();
				}
			}
			else
			{
				foreach (LiveActorClip liveActorClip in animation.sceneLiveActorClips)
				{
					liveActorClip.OnClipEnter();
				}
			}
		}

		internal void InsertLayer(BaseClip clip, int index, BaseLayer layer, List<object> bundledCommands)
		{
			lock (playbacklock)
				clip.InsertLayer(index, layer);
			bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers") + "#InsertAt");
			bundledCommands.Add(new object[] { index, layer });
		}

		internal void RemoveLayer(BaseClip clip, BaseLayer layer, List<object> bundledCommands)
		{
			int index;
			lock (playbacklock)
			{
				index = clip.IndexOf(layer);
				if (index < 0) return;
				clip.RemoveAt(index);
			}
			bundledCommands.AddRange(new object[] { $"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers")}#RemoveAt", new object[] { index } });
		}

		/// <returns>Could be null if none live actor clip for Newton Component</returns>
		[return: MaybeNull]
		public LiveActorClip GetLiveActorClip(NewtonComponent newtonComponent)
		{
			return animation.sceneLiveActorClips.Find(x => x.GetMainTargetNewton() == newtonComponent);
		}
		
		/// <summary>
		/// If none exists, returns false
		/// </summary>
		public bool TryGetLiveActorClip(NewtonComponent newtonComponent, out LiveActorClip liveActorClip)
		{
			liveActorClip = GetLiveActorClip(newtonComponent);
			return liveActorClip != null;
		}

		/// <returns>Could be null if none live actor clip for Entity</returns>
		[return: MaybeNull]
		public LiveActorClip GetLiveActorClip(Entity entity)
		{
			return animation.sceneLiveActorClips.Find(x => x.TryGetMainTargetEntity(out Entity e) && entity.guid == e.guid);
		}
		
		/// <summary>
		/// If none exists, returns false
		/// </summary>
		public bool TryGetLiveActorClip(Entity entity, out LiveActorClip liveActorClip)
		{
			liveActorClip = GetLiveActorClip(entity);
			return liveActorClip != null;
		}

		/// <returns>Could be null if none live actor clip for Newton Component</returns>
		[return: MaybeNull]
		public LiveActorClip GetLiveActorClip(AnimatableComponent animatableComponent, out BaseLayer usedLayer, out string ReferenceKey, bool first = true)
		{
			LiveActorClip result = null;
			ReferenceKey = "";
			usedLayer = null;
			for (int i = 0; i < animation.sceneLiveActorClips.Count; i++)
			{
				LiveActorClip liveactor = animation.sceneLiveActorClips[i];
				for (int l = 0; l < liveactor.layers.Count; l++)
				{
					var layer = liveactor.layers[l];
					var animatableReference = layer.animatables.Find(x => x.target.component == animatableComponent);
					if (animatableReference != null)
					{
						ReferenceKey = animatableReference.GetKey();
						usedLayer = layer;
						if (first)
							return liveactor;
					}
				}
			}

			return result;
		}

		/// <returns>Could be null if none live actor clip for Newton Component</returns>
		[return: MaybeNull]
		public ActorClip GetActorClip(IClipPlayer clipPlayer, AnimatableComponent animatableComponent, out BaseLayer usedLayer, out string ReferenceKey)
		{
			ReferenceKey = "";
			usedLayer = null;
			foreach (AnimationClip item in clipPlayer.GetClips())
			{
				if (item is ActorClip actorClip)
				{
					for (int l = 0; l < item.layers.Count; l++)
					{
						var layer = item.layers[l];
						var animatableReference = layer.animatables.Find(x => x.target.component == animatableComponent);
						if (animatableReference != null)
						{
							ReferenceKey = animatableReference.GetKey();
							usedLayer = layer;
							return actorClip;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Returns ourDevice and other device in a class.
		/// </summary>
		/// <param name="newtonComponent">Actor to get pair device</param>
		/// <returns>null if pair not found. Otherwise a class containing information.</returns>
		[return: MaybeNull]
		public PairedSensorhubDevice<BaseLiveInputComponent> GetPairedBodyCapture(NewtonComponent newtonComponent)
		{
			if(TryGetLiveActorClip(newtonComponent, out LiveActorClip actorClip))
			{
				BaseLiveAction bodyOutput = actorClip.liveBodyCaptureAction.action;
				BaseLiveInputComponent bodyInput = actorClip.pairedBodyCapture.component;

				if(bodyOutput != null)
					return new PairedSensorhubDevice<BaseLiveInputComponent>(bodyOutput, bodyInput);
			}
			return null;
		}

		/// <summary>
		/// Returns ourDevice and other device in a class.
		/// </summary>
		/// <param name="newtonComponent">Actor to get pair device</param>
		/// <returns>null if pair not found. Otherwise a class containing information.</returns>
		[return: MaybeNull]
		public PairedSensorhubDevice<SmartglovesComponent> GetPairedSmartgloveLeft(NewtonComponent newtonComponent)
		{
			if(TryGetLiveActorClip(newtonComponent, out LiveActorClip actorClip))
			{
				SmartgloveLiveAction smartgloveOutput = actorClip.liveSmartgloveLeftAction.action;
				SmartglovesComponent smartgloveInput = actorClip.pairedSmartgloveLeft.component;
				
				if(smartgloveOutput != null)
					return new PairedSensorhubDevice<SmartglovesComponent>(smartgloveOutput, smartgloveInput);
			}
			
			return null;
		}

		/// <summary>
		/// Returns ourDevice and other device in a class.
		/// </summary>
		/// <param name="newtonComponent">Actor to get pair device</param>
		/// <returns>null if pair not found. Otherwise a class containing information.</returns>
		[return: MaybeNull]
		public PairedSensorhubDevice<SmartglovesComponent> GetPairedSmartgloveRight(NewtonComponent newtonComponent)
		{
			if(TryGetLiveActorClip(newtonComponent, out LiveActorClip actorClip))
			{
				SmartgloveLiveAction smartgloveOutput = actorClip.liveSmartgloveRightAction.action;
				SmartglovesComponent smartgloveInput = actorClip.pairedSmartgloveRight.component;

				if(smartgloveOutput != null)
					return new PairedSensorhubDevice<SmartglovesComponent>(smartgloveOutput, smartgloveInput);
			}
			
			return null;
		}


		/// <summary>
		/// Returns ourDevice and other device in a class.
		/// </summary>
		/// <param name="newtonComponent">Actor to get pair device</param>
		/// <returns>null if pair not found. Otherwise a class containing information.</returns>
		[return: MaybeNull]
		public PairedSensorhubDevice<FaceCaptureComponent> GetPairedFaceCapture(NewtonComponent newtonComponent)
		{
			if(TryGetLiveActorClip(newtonComponent, out LiveActorClip actorClip))
			{
				FaceCaptureLiveAction faceCaptureOutput = actorClip.liveFaceCaptureAction.action;
				FaceCaptureComponent faceCaptureInput = actorClip.pairedFaceCapture.component;
				
				if(faceCaptureOutput != null)
					return new PairedSensorhubDevice<FaceCaptureComponent>(faceCaptureOutput, faceCaptureInput);
			}
			
			return null;
		}
		
		/// <summary>
		/// Returns ourDevice and other device in a class.
		/// </summary>
		/// <param name="newtonComponent">Actor to get pair device</param>
		/// <returns>null if pair not found. Otherwise a class containing information.</returns>
		[return: MaybeNull]
		public PairedSensorhubDevice<CoilProComponent> GetPairedCoilPro(NewtonComponent newtonComponent)
		{
			if(TryGetLiveActorClip(newtonComponent, out LiveActorClip actorClip))
			{
				CoilProLiveAction coilProOutput = actorClip.LiveCoilProAction.action;
				CoilProComponent coilProInput = actorClip.PairedCoilPro.component;
				
				if(coilProOutput != null)
					return new PairedSensorhubDevice<CoilProComponent>(coilProOutput, coilProInput);
			}
			
			return null;
		}

		internal bool PairNewtonWithSmartglove(NewtonComponent newtonComponent, SmartglovesComponent smartglovesComponent)
		{
			return PairNewtonWithSmartglove(newtonComponent, smartglovesComponent, out _);
		}
		
		internal bool PairNewtonWithSmartglove(NewtonComponent newtonComponent, SmartglovesComponent smartglovesComponent, out List<object> bundledCommands)
		{
			// The event stays reset while a pairing runs and is set again on success and on
			// failure. Other code can wait on it for pairing to finish. It starts set, so a wait
			// with no pairing in progress returns at once.
			devicePairingEvent.Reset();
			try
			{
				PairNewtonWithSmartgloveInternal(newtonComponent, smartglovesComponent, out bundledCommands);
			}
			catch (Exception)
			{
				devicePairingEvent.Set();
				throw;
			}
			
			devicePairingEvent.Set();
			return true;
		}
		
		private bool PairNewtonWithSmartgloveInternal(NewtonComponent newtonComponent, SmartglovesComponent smartglovesComponent, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();
			
			if (newtonComponent == null) throw new ArgumentNullException("WorldBase:PairNewtonWithSmartglove: Given NewtonComponent cannot be null.");
			if (smartglovesComponent == null) throw new ArgumentNullException("WorldBase:PairNewtonWithSmartglove: Given SmartsuitProComponent cannot be null.");

			var liveAction = (SmartgloveLiveAction)FindLiveActionFor(smartglovesComponent.entity.GetComponent<AnimatableComponent>());

			if (liveAction == null) throw new PairInputDeviceException($"WorldBase:PairNewtonWithSmartglove: Unable to find live action for SmartglovesComponent with GUID: {smartglovesComponent.guid} ({FindLiveActionFor(smartglovesComponent.entity.GetComponent<AnimatableComponent>())})");

			// The ghost is unpaired first, so its live clip no longer holds this glove. Without
			// that, the scan below would find the ghost's clip and reject the pairing with "Please
			// unpair".
			if(!newtonComponent.IsUnpairedLiveInputGhost())
				UnpairGhostFromInput(smartglovesComponent);
			
			LiveActorClip possiblePairedLiveActorClip = null;
			foreach (LiveActorClip actorClip in animation.sceneLiveActorClips)
			{
				if ((smartglovesComponent.IsRight && actorClip.pairedSmartgloveRight.component == smartglovesComponent) ||
					(!smartglovesComponent.IsRight && actorClip.pairedSmartgloveLeft.component == smartglovesComponent))
				{
					// Pairing again to the same actor succeeds without change. The same device
					// paired to a different actor makes the whole call throw after the loop.
					if (actorClip.newton.component == newtonComponent)
						return true;
					possiblePairedLiveActorClip = actorClip;
				}
			}
			if (possiblePairedLiveActorClip != null) throw new PairInputDeviceException("WorldBase:PairNewtonWithSmartglove: Please unpair the Smartglove before pairing to another actor.");

			LiveActorClip liveActorClip = GetLiveActorClip(newtonComponent);
			if (liveActorClip != null && ((smartglovesComponent.IsRight && liveActorClip.pairedSmartgloveRight.component == smartglovesComponent) ||
			                              (!smartglovesComponent.IsRight && liveActorClip.pairedSmartgloveLeft.component == smartglovesComponent)))
			{
				return true;
			}

			// Each actor holds at most one glove per side. A different glove already on that side
			// must be unpaired first.
			if (liveActorClip != null && ((smartglovesComponent.IsRight && liveActorClip.pairedSmartgloveRight.component != null) ||
			                              (!smartglovesComponent.IsRight && liveActorClip.pairedSmartgloveLeft.component != null)))
			{
				throw new PairInputDeviceException("WorldBase:PairNewtonWithSmartglove: Please unpair the already paired Smartglove before pairing another input.");
			}

			if (liveActorClip == null)
			{
				// Only ghosts get a live clip created on demand. A real actor must already own
				// one.
				if (!newtonComponent.IsUnpairedLiveInputGhost())
					throw new PairInputDeviceException("WorldBase:PairNewtonWithSmartglove: Unable to find LiveActorClip for given actor.");
				
				liveActorClip = new LiveActorClip(newtonComponent)
				{
					name = "Live Clip (" + newtonComponent.entity.name + ")"
				};
				AddLiveClip(liveActorClip);
			}

			liveActorClip.SetSmartglovesReferences(smartglovesComponent, liveAction, bundledCommands);

			var layer = new LiveTimeActionReferenceLayer();
			layer.reference.SetAction(liveAction);
			layer.SetMainTarget(newtonComponent.animatableComponent, bundledCommands);

			int layerIndex;

			lock (playbacklock)
			{
				layerIndex = liveActorClip.CalculateSmartgloveLayerOrder(smartglovesComponent);
				// The computed order is clamped to the current layer count so InsertLayer never
				// gets an index past the end.
				layerIndex = Math.Min(layerIndex, liveActorClip.layers.Count);
				liveActorClip.InsertLayer(layerIndex, layer, bundledCommands);
			}
			
			// The key moves between the "_GHOST" and plain forms depending on whether the target
			// is a ghost. Pairing a real actor renames constraints from the plain key to the ghost
			// key, and pairing a ghost does the reverse.
			string prevKey = (newtonComponent.IsUnpairedLiveInputGhost()) ? "Smartglove_GHOST" : "Smartglove";
			string nextKey = (!newtonComponent.IsUnpairedLiveInputGhost()) ? "Smartglove_GHOST" : "Smartglove";
			
			var animatableTarget = layer.GetAnimatableTarget(smartglovesComponent.animatableKey);
			animatableTarget.target.component = smartglovesComponent.entity.GetComponent<AnimatableComponent>();

			liveAction.CheckConstraintsOnPair(prevKey, nextKey, liveActorClip, smartglovesComponent, newtonComponent, bundledCommands);

			// update alignment
			SmartGlovesNewtonRelations.SetSmartglovesHorizontalAlignment(newtonComponent, liveActorClip, newtonComponent.IsUnpairedLiveInputGhost() ?  null : bundledCommands);

			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				// At the end of pairing - add CoilPro if exists
				UpdateLiveActorClipPairingWithCoilPro(liveActorClip, bundledCommands);
			
				// Preparing the recording cach...
				if(newtonComponent.TryGetPairedBodyCapture(out var bodyCapture, false, false))
					TaskHelper.FireAndForgetExecute(bodyCapture.liveAction.PrepareRecordingFrameCacheAsync(true));

				// ...and allow it to be reset after edit-mode is exited.
				TaskHelper.FireAndForgetExecute(liveAction.PrepareRecordingFrameCacheAsync(false));

				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(pairStatus: true, liveActorClip, liveAction));
			}

			// Ensure calibration in Newton-Solver auto calibration
			newtonComponent.SetNewtonNeedsCalibration();
			return true;
		}

		internal bool UnpairNewtonFromLeftSmartglove(NewtonComponent newtonComponent)
		{
			return UnpairNewtonFromLeftSmartglove(newtonComponent, out _);
		}
		
		internal bool UnpairNewtonFromLeftSmartglove(NewtonComponent newtonComponent, out List<object> bundledCommands)
		{
			return UnpairNewtonFromSmartglove(newtonComponent, false, out bundledCommands);
		}

		internal bool UnpairNewtonFromRightSmartglove(NewtonComponent newtonComponent)
		{
			return UnpairNewtonFromRightSmartglove(newtonComponent, out _);
		}
		
		internal bool UnpairNewtonFromRightSmartglove(NewtonComponent newtonComponent, out List<object> bundledCommands)
		{
			return UnpairNewtonFromSmartglove(newtonComponent, true, out bundledCommands);
		}
		
		private bool UnpairNewtonFromSmartglove(NewtonComponent newtonComponent, bool isRight, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();
			var liveActorClip = animation.sceneLiveActorClips.Find(x => x.newton.component == newtonComponent);

			if (liveActorClip == null)
				throw new ArgumentNullException($"WorldBase:UnpairNewtonFromSmartglove({isRight}): NewtonComponent is not paired with any device.");
			
			var pairedSmartglove = isRight ? liveActorClip.pairedSmartgloveRight : liveActorClip.pairedSmartgloveLeft;
			if (pairedSmartglove.component == null)
				throw new ArgumentNullException($"WorldBase:UnpairNewtonFromSmartglove({isRight}): NewtonComponent is not paired with any such Smartglove.");

			var actionReference = isRight ? liveActorClip.liveSmartgloveRightAction : liveActorClip.liveSmartgloveLeftAction;

			var layerIndex = -1;
			for (var i = 0; i < liveActorClip.GetLayers().Count; i++)
			{
				var layer = liveActorClip.GetLayers()[i];
				if (!(layer.action is SmartgloveLiveAction smartgloveAction) || smartgloveAction != actionReference.action)
					continue;
				(layer as LiveTimeActionReferenceLayer).reference.SetAction(null);
				bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, "layers", i, "reference"));
				bundledCommands.Add(new object[] { null });
				layerIndex = i;
				break;
			}

			if (layerIndex < 0)
				throw new PairInputDeviceException($"WorldBase:UnpairNewtonFromSmartglove({isRight}): NewtonComponent is not paired with any such Smartglove.");

			var pairedSmartgloveComponent = pairedSmartglove.component;
			SmartgloveLiveAction action;
			// The layer, the paired component and the action reference are cleared together under
			// the playback lock, so a frame never sees a clip whose references are only partly
			// cleared.
			lock (playbacklock)
			{
				liveActorClip.RemoveAt(layerIndex);
				pairedSmartglove.component = null;
				action = actionReference.action;
				actionReference.SetAction(null);
			}

			bundledCommands.AddRange(new object[]
			{
				$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, "layers")}#RemoveAt", new object[] { layerIndex },
				$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, isRight ? nameof(liveActorClip.pairedSmartgloveRight) : nameof(liveActorClip.pairedSmartgloveLeft))}", new object[] { null },
				$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, isRight ? nameof(liveActorClip.liveSmartgloveRightAction) : nameof(liveActorClip.liveSmartgloveLeftAction))}", new object[] { null },
			});

			// A CoilPro layer needs both gloves, so losing either glove drops the CoilPro
			// references and layer.
			if (!liveActorClip.pairedSmartgloveLeft.IsValid || !liveActorClip.pairedSmartgloveRight.IsValid)
			{
				liveActorClip.SetCoilProReferences(null, null, bundledCommands);
				liveActorClip.RemoveCoilProLayer(bundledCommands);
			}

			if (!liveActorClip.HasAnyLiveDeviceLayers() && newtonComponent.IsUnpairedLiveInputGhost())
			{
				// The glove path uses Clear because it may also have queued CoilPro commands on
				// the same clip. Every one of those targets the clip that is about to be removed.
				bundledCommands.Clear();
				liveActorClip.newton.component = null;
				Remove(liveActorClip);
			}

			// Once a real actor gives up a device, that device goes back to its ghost. The
			// action's recording cache is freed and the actor is asked to return to a straight
			// pose.
			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				PairGhostWithInput(pairedSmartgloveComponent);
				action.FreeRecordingFrameCache();
				newtonComponent.RequestResetToStraightPose();
				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(pairStatus: false, liveActorClip, action));
			}

			return true;
		}

		internal bool PairNewtonWithFaceCapture(NewtonComponent newtonComponent, FaceCaptureComponent faceCaptureComponent)
		{
			return PairNewtonWithFaceCapture(newtonComponent, faceCaptureComponent, out _);
		}

		internal bool PairNewtonWithFaceCapture(NewtonComponent newtonComponent, FaceCaptureComponent faceCaptureComponent, out List<object> bundledCommands)
		{
			devicePairingEvent.Reset();
			try
			{
				PairNewtonWithFaceCaptureInternal(newtonComponent, faceCaptureComponent, out bundledCommands);
			}
			catch (Exception)
			{
				devicePairingEvent.Set();
				throw;
			}
			
			devicePairingEvent.Set();
			return true;
		}
		
		private bool PairNewtonWithFaceCaptureInternal(NewtonComponent newtonComponent, FaceCaptureComponent faceCaptureComponent, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();

			if (newtonComponent == null) throw new ArgumentNullException("WorldBase:PairNewtonWithFaceInput: Given NewtonComponent cannot be null.");
			if (faceCaptureComponent == null) throw new ArgumentNullException("WorldBase:PairNewtonWithFaceInput: Given SmartsuitProComponent cannot be null.");

			var liveAction = FindLiveActionFor<FaceCaptureLiveAction>(faceCaptureComponent.entity.GetComponent<AnimatableComponent>());

			if (liveAction == null) throw new ArgumentNullException($"WorldBase:PairNewtonWithFaceInput: Unable to find live action for SmartsuitProComponent with GUID: {faceCaptureComponent.guid} ({FindLiveActionFor(faceCaptureComponent.entity.GetComponent<AnimatableComponent>())})");

			if(!newtonComponent.IsUnpairedLiveInputGhost())
				UnpairGhostFromInput(faceCaptureComponent);
			
			LiveActorClip possiblePairedLiveActorClip = null;
			foreach (LiveActorClip actorClip in animation.sceneLiveActorClips)
			{
				if (actorClip.pairedFaceCapture.component == faceCaptureComponent)
				{
					if (actorClip.newton.component == newtonComponent)
						return true;
					possiblePairedLiveActorClip = actorClip;
				}
			}

			if (possiblePairedLiveActorClip != null) throw new PairInputDeviceException("WorldBase:PairNewtonWithFaceInput: Please unpair the Face Input before pairing to another actor.");

			LiveActorClip liveActorClip = GetLiveActorClip(newtonComponent);
			if (liveActorClip != null && liveActorClip.pairedFaceCapture.component == faceCaptureComponent) return true;

			if (liveActorClip != null && liveActorClip.pairedFaceCapture.component != null)
			{
				throw new PairInputDeviceException("WorldBase:PairNewtonWithFaceInput: Please unpair the existing paired Face input before pairing to another input.");
			}
			if (liveActorClip == null)
			{
				if (!newtonComponent.IsUnpairedLiveInputGhost())
					throw new PairInputDeviceException("WorldBase:PairNewtonWithFaceInput: LiveActorClip cannot be found for given actor.");
				
				liveActorClip = new LiveActorClip(newtonComponent)
				{
					name = "Live Clip (" + newtonComponent.entity.name + ")"
				};
				AddLiveClip(liveActorClip);
			}

			liveActorClip.SetFaceCaptureReferences(faceCaptureComponent, liveAction, bundledCommands);


			var layer = new LiveTimeActionReferenceLayer();
			layer.reference.SetAction(liveAction);
			layer.SetMainTarget(newtonComponent.animatableComponent, bundledCommands);

			int layerIndex;
			lock (playbacklock)
			{
				layerIndex = liveActorClip.CalculateFaceCaptureLayerOrder();
				layerIndex = Math.Min(layerIndex, liveActorClip.layers.Count);
				liveActorClip.InsertLayer(layerIndex, layer, bundledCommands);
			}

			var prevKey = (newtonComponent.IsUnpairedLiveInputGhost()) ? "FaceCaptureKey_GHOST" : "FaceCaptureKey";
			var nextKey = (!newtonComponent.IsUnpairedLiveInputGhost()) ? "FaceCaptureKey_GHOST" : "FaceCaptureKey";

			var animatableTarget = layer.GetAnimatableTarget(faceCaptureComponent.animatableKey);
			animatableTarget.target.component = faceCaptureComponent.entity.GetComponent<AnimatableComponent>();

			liveAction.CheckConstraintsOnPair(prevKey, nextKey, liveActorClip, faceCaptureComponent, newtonComponent, bundledCommands);

			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				// Preparing the recording cach...
				TaskHelper.FireAndForgetExecute(liveAction.PrepareRecordingFrameCacheAsync(false));

				// ...and allow it to be reset after edit-mode is exited.
				newtonComponent.RequestResetToStraightPose();

				if (!newtonComponent.GetShowNewtonFace())
					newtonComponent.SetShowNewtonFace(true);

				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(pairStatus: true, liveActorClip, liveAction));
			}


			return true;
		}

		internal bool UnpairNewtonFromFaceCapture(NewtonComponent newtonComponent)
		{
			return UnpairNewtonFromFaceCapture(newtonComponent, out _);
		}
		
		internal bool UnpairNewtonFromFaceCapture(NewtonComponent newtonComponent, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();
			var liveActorClip = animation.sceneLiveActorClips.Find(x => x.newton.component == newtonComponent);

			if (liveActorClip == null) throw new ArgumentNullException("WorldBase:UnpairNewtonFromFaceInput: NewtonComponent is not paired with any device.");

			if (liveActorClip.pairedFaceCapture.component == null) throw new ArgumentNullException("WorldBase:UnpairNewtonFromFaceInput: NewtonComponent is not paired with any Face input.");

			int layerIndex = -1;
			for (int i = 0; i < liveActorClip.GetLayers().Count; i++)
			{
				var layer = liveActorClip.GetLayers()[i];
				if (!(layer.action is FaceCaptureLiveAction bodyOutput) || bodyOutput != liveActorClip.liveFaceCaptureAction.action) continue;
				(layer as LiveTimeActionReferenceLayer).reference.SetAction(null);
				bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, "layers", i, "reference"));
				bundledCommands.Add(new object[] { null });
				layerIndex = i;
				break;
			}

			if (layerIndex < 0) throw new PairInputDeviceException("WorldBase:UnpairNewtonFromFaceInput: NewtonComponent is not paired with any Face input.");

			// Despite its name, this variable holds the face capture component, which is handed
			// back to its ghost below.
			var pairedBodyCaptureComponent = liveActorClip.pairedFaceCapture.component;
			FaceCaptureLiveAction faceCaptureOutput;
			lock (playbacklock)
			{
				liveActorClip.RemoveAt(layerIndex);
				liveActorClip.pairedFaceCapture.component = null;
				faceCaptureOutput = liveActorClip.liveFaceCaptureAction.action;
				liveActorClip.liveFaceCaptureAction.SetAction(null);
			}
			
			bundledCommands.AddRange(new object[]
			{
				$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, "layers")}#RemoveAt", new object[] { layerIndex },
				$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, nameof(liveActorClip.pairedFaceCapture))}", new object[] { null },
				$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, nameof(liveActorClip.liveFaceCaptureAction))}", new object[] { null }
			});

			if (!liveActorClip.HasAnyLiveDeviceLayers() && newtonComponent.IsUnpairedLiveInputGhost())
			{
				// A ghost clip that has no device layers left is removed, so the commands it
				// queued are dropped. That is the 2 reference commands from the loop plus the 6
				// from the AddRange just above, 8 in total. Those counts must change if either
				// list changes.
				bundledCommands.RemoveRange(0, 8);
				liveActorClip.newton.component = null;
				Remove(liveActorClip);
			}
			
			if(!newtonComponent.IsUnpairedLiveInputGhost())
				PairGhostWithInput(pairedBodyCaptureComponent);
			
			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				faceCaptureOutput.FreeRecordingFrameCache();
				if (newtonComponent.GetShowNewtonFace())
					newtonComponent.SetShowNewtonFace(false);
				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(pairStatus: false, liveActorClip, faceCaptureOutput));
			}

			return true;
		}

		public bool PairNewtonWithBodyCapture(NewtonComponent newtonComponent, BaseLiveInputComponent liveInputComponent)
		{
			return PairNewtonWithBodyCapture(newtonComponent, liveInputComponent, out _);
		}
		public bool PairNewtonWithBodyCapture(NewtonComponent newtonComponent, BaseLiveInputComponent liveInputComponent, out List<object> bundledCommands)
		{
			// The body path uses finally, which sets the event on every exit, the same outcome as
			// the catch and rethrow in the glove and face paths.
			devicePairingEvent.Reset();
			try
			{
				PairNewtonWithBodyCaptureInternal(newtonComponent, liveInputComponent, out bundledCommands);
			}
			finally
			{
				devicePairingEvent.Set();
			}

			return true;
		}

		private bool PairNewtonWithBodyCaptureInternal(NewtonComponent newtonComponent, BaseLiveInputComponent liveInputComponent, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();
			if (newtonComponent == null) throw new ArgumentNullException("WorldBase:PairNewtonWithBodyCapture: Given NewtonComponent cannot be null.");
			if (liveInputComponent == null) throw new ArgumentNullException("WorldBase:PairNewtonWithBodyCapture: Given LiveInputComponent cannot be null.");

			var liveAction = FindLiveActionFor<BaseLiveAction>(liveInputComponent.entity.GetComponent<AnimatableComponent>()) ?? throw new PairInputDeviceException($"WorldBase:PairNewtonWithBodyCapture: Unable to find live action for LiveInputComponent with GUID: {liveInputComponent.guid} ({FindLiveActionFor(liveInputComponent.entity.GetComponent<AnimatableComponent>())})");
			
			if(!newtonComponent.IsUnpairedLiveInputGhost())
				UnpairGhostFromInput(liveInputComponent);

			LiveActorClip possiblePairedLiveActorClip = null;
			foreach (LiveActorClip actorClip in animation.sceneLiveActorClips)
			{
				if (actorClip.pairedBodyCapture.component == liveInputComponent)
				{
					if (actorClip.newton.component == newtonComponent)
						return true;
					possiblePairedLiveActorClip = actorClip;
				}
			}

			if (possiblePairedLiveActorClip != null) throw new PairInputDeviceException("WorldBase:PairNewtonWithBodyCapture: Please unpair the Body Input before pairing to another actor.");

			LiveActorClip liveActorClip = GetLiveActorClip(newtonComponent);
			if (liveActorClip != null && liveActorClip.pairedBodyCapture.component == liveInputComponent) return true;

			if (liveActorClip != null && liveActorClip.pairedBodyCapture.component != null)
			{
				throw new PairInputDeviceException("WorldBase:PairNewtonWithBodyCapture: Please unpair the existing paired Body input before pairing to another input.");
			}
			if (liveActorClip == null)
			{
				if (!newtonComponent.IsUnpairedLiveInputGhost())
					throw new PairInputDeviceException("WorldBase:PairNewtonWithBodyCapture: LiveActorClip cannot be found for given actor.");
				
				liveActorClip = new LiveActorClip(newtonComponent)
				{
					name = "Live Clip (" + newtonComponent.entity.name + ")"
				};
				AddLiveClip(liveActorClip);
			}

			liveActorClip.SetBodyCaptureReferences(liveInputComponent, liveAction, bundledCommands);

			var layer = new LiveTimeActionReferenceLayer();
			layer.reference.SetAction(liveAction);
			layer.SetMainTarget(newtonComponent.animatableComponent, bundledCommands);

			// Unlike the glove and face paths, the body layer order is used without clamping it to
			// the layer count.
			var layerIndex = liveActorClip.CalculateBodyLayerOrder();
			lock (playbacklock)
				liveActorClip.InsertLayer(layerIndex, layer, bundledCommands);

			var oldKey = liveInputComponent.animatableKey;
			string prevKey = (newtonComponent.IsUnpairedLiveInputGhost()) ? oldKey + "_GHOST" : oldKey;
			string nextKey = (!newtonComponent.IsUnpairedLiveInputGhost()) ? oldKey + "_GHOST" : oldKey;

			var animatableTarget = layer.GetAnimatableTarget(oldKey);
			animatableTarget.target.component = liveInputComponent.entity.GetComponent<AnimatableComponent>();
			
			liveAction.CheckConstraintsOnPair(prevKey, nextKey, liveActorClip, liveInputComponent, newtonComponent, bundledCommands);
			
			// update alignment
			SmartGlovesNewtonRelations.SetSmartglovesHorizontalAlignment(newtonComponent, liveActorClip, newtonComponent.IsUnpairedLiveInputGhost() ? null : bundledCommands);

			var liveActionSmartsuitPro = liveAction as SmartsuitProLiveAction;
			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				// Preparing the recording cach...
				TaskHelper.FireAndForgetExecute(liveAction.PrepareRecordingFrameCacheAsync(false));

				// ...and allow it to be reset after edit-mode is exited.
				newtonComponent.RequestResetToStraightPose();
				
				// The solver starts only when a real actor is paired, but the calibration request
				// further down is made for any SmartsuitPro action, ghost or not.
				liveActionSmartsuitPro?.TryToRunSolver();

				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(pairStatus: true, liveActorClip, liveAction));
			}
				
			// Ensure calibration in Newton-Solver auto calibration
			if (liveActionSmartsuitPro != null)
			{
				newtonComponent.SetNewtonNeedsCalibration();
			}

			return true;
		}

		internal bool UnpairNewtonFromBodyCapture(NewtonComponent newtonComponent)
		{
			return UnpairNewtonFromBodyCapture(newtonComponent, out _);
		}
		
		internal bool UnpairNewtonFromBodyCapture(NewtonComponent newtonComponent, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();
			var liveActorClip = animation.sceneLiveActorClips.Find(x => x.newton.component == newtonComponent) ?? throw new ArgumentNullException("WorldBase:UnpairNewtonFromBodyCapture: NewtonComponent is not paired with any device.");
			var pairedBodyCaptureComponent = liveActorClip.pairedBodyCapture.component;
			if (pairedBodyCaptureComponent == null) throw new ArgumentNullException("WorldBase:UnpairNewtonFromBodyCapture: NewtonComponent is not paired with any Body Capture.");

			int layerIndex = -1;
			for (int i = 0; i < liveActorClip.GetLayers().Count; i++)
			{
				var layer = liveActorClip.GetLayers()[i];
				if (layer.action is BodyCaptureLiveAction bodyOutput)
				{
					// The body action's back reference to the actor is cleared before the layer,
					// and that change is queued as its own command.
					bodyOutput.pairedNewtonReference.component = null;
					(layer as LiveTimeActionReferenceLayer).reference.SetAction(null);
					bundledCommands.AddRange(new object[]
					{
						ExposedPropertyFactory.BuildUniquePropertyTargetPath(bodyOutput, nameof(bodyOutput.pairedNewtonReference)), new object[] { null },
						ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, "layers", i, "reference"), new object[] { null },
					});
					layerIndex = i;
					break;
				}
			}

			if (layerIndex < 0)
				throw new PairInputDeviceException("WorldBase:UnpairNewtonFromBodyCapture: NewtonComponent is not paired with any Smartsuit Pro.");

			BaseLiveAction bodyOutput2 = liveActorClip.liveBodyCaptureAction.action;
			lock (playbacklock)
			{
				liveActorClip.RemoveAt(layerIndex);
				liveActorClip.pairedBodyCapture.component = null;
				liveActorClip.liveBodyCaptureAction.SetAction(null);
			}

			bundledCommands.AddRange(new object[]
			{
				$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, "layers")}#RemoveAt", new object[] { layerIndex },
				$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, nameof(liveActorClip.pairedBodyCapture))}", new object[] { null },
				$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveActorClip, nameof(liveActorClip.liveBodyCaptureAction))}", new object[] { null }
			});

			if (!liveActorClip.HasAnyLiveDeviceLayers() && newtonComponent.IsUnpairedLiveInputGhost())
			{
				// The loop queued 4 entries and the AddRange queued 6 more, 10 in all. Starting at
				// index 2 removes the last 8 and keeps only the pairedNewtonReference command,
				// which points at the body action and not at the clip being removed.
				bundledCommands.RemoveRange(2, 8);
				liveActorClip.newton.component = null;
				Remove(liveActorClip);
			}

			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				newtonComponent.RequestResetToStraightPose();
				PairGhostWithInput(pairedBodyCaptureComponent);
			}

			// update alignment
			SmartGlovesNewtonRelations.SetSmartglovesHorizontalAlignment(newtonComponent, liveActorClip, newtonComponent.IsUnpairedLiveInputGhost() ? null : bundledCommands);
			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				bodyOutput2.FreeRecordingFrameCache();
				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(pairStatus: false, liveActorClip, bodyOutput2));
			}
			
			return true;
		}
		
		/// <summary>
		/// Check if given LiveAction is paired to a valid Newton.
		/// </summary>
		/// <param name="liveAction">a live action to check</param>
		/// <returns>Returns true if action is paired to a Newton</returns>
		public bool IsLiveActionManuallyPaired(BaseLiveAction liveAction)
		{
			return IsLiveActionManuallyPaired(liveAction, out _);
		}
		
		/// <summary>
		/// Check if given LiveAction is paired to a valid Newton.
		/// </summary>
		/// <param name="liveAction">a live action to check</param>
		/// <param name="newtonComponent">a Newton to which live action is paired</param>
		/// <returns>Returns true if action is paired to a Newton</returns>
		public bool IsLiveActionManuallyPaired(BaseLiveAction liveAction, [MaybeNullWhen(false)] out NewtonComponent newtonComponent)
		{
			// A live action counts as manually paired only when its clip targets a real actor, not
			// a ghost.
			var actorClip = animation.sceneLiveActorClips.Find(x => x.IsLiveActionPaired(liveAction) && x.newton is { component: { } newtonInput } && !newtonInput.IsUnpairedLiveInputGhost());
			newtonComponent = actorClip?.newton.component;
			return newtonComponent != null;
		} 

		[IgnoreMember]
		protected ManualResetEventSlim devicePairingEvent { get; private set; } = new ManualResetEventSlim(true);

		[IgnoreMember]
		private readonly Dictionary<string, NewtonComponent> _ghostInputConnectedDictionary = new Dictionary<string, NewtonComponent>();
		
		[IgnoreMember]
		private readonly Dictionary<BaseLiveAction, BaseLiveInputComponent> _baseLiveActionProductDictionary = new Dictionary<BaseLiveAction, BaseLiveInputComponent>();

		[IgnoreMember]
		public int inputProductID { get; set; } = 1;

		[IgnoreMember]
		public string inputDeviceID { get; set; } = "None";

		/// <returns>List of human-friendly names for every currently connected product to this world.</returns>
		public List<string> GetListOfLiveProductIDs()
		{
			List<string> productIDs = new List<string>();
			foreach (KeyValuePair<BaseLiveAction, BaseLiveInputComponent> pairs in _baseLiveActionProductDictionary)
			{
				productIDs.Add(pairs.Value.FriendlyName);
			}

			return productIDs;
		}
		
		/// <summary>
		/// Find active clip of main target given from clips
		/// </summary>
		/// <param name="animatableComponent"></param>
		/// <param name="clip"> active clip if exist otherwise null</param>
		/// <returns> boolean that show whether there is active clip or not</returns>
		public bool TryGetActiveClipForMainTarget(AnimatableComponent animatableComponent, out IClip clip)
		{
			if (activeClip != null)
			{
				foreach (AnimationClip innerClip in activeClip.GetClips())
				{
					if (innerClip.mainTarget.component == animatableComponent)
					{
						clip = innerClip;
						return true;
					}
				}
			}
			else
			{
				foreach (LiveActorClip innerClip in animation.sceneLiveActorClips)
				{
					if (innerClip.mainTarget.component == animatableComponent)
					{
						clip = innerClip;
						return true;
					}
				}
			}

			clip = null;
			return false;
		}

		public virtual void Dispose()
		{
			animation?.Dispose();
			_eventQueue.Clear();
			Indexer.Cleanup();
		}

		internal void CallSyncInit(Entity syncedRootEntity, BaseLiveAction liveAction)
		{
			// With no subscriber nobody would ever set the reset event, so the method returns
			// before waiting. The ghost is not created in that case either.
			if(onLiveInput == null)
				return;

			// execute an event packaging the current thread, so that the UI stuff doesn't block this message receiving thread
			var resetEvent = new ManualResetEventSlim();
			Task.Run(()=>
			{
				try
				{
					onLiveInput?.Invoke(this, new LiveInputAssetsEventArg(syncedRootEntity, liveAction, resetEvent));
				}
				catch(Exception ex)
				{
					_logger.Error(ex, "Failed to 'onLiveInput.Invoke'");
					resetEvent.Set();
				}
				
			});

			// wait until sync operation is done
			resetEvent.Wait();

			// Generic live actions get no ghost. Every other action type goes through the ghost
			// switch, which throws NotSupportedException for types it does not list.
			if (!(liveAction is GenericLiveAction))
				AddGhostOnInputConnected(syncedRootEntity, liveAction);
		}

		private void AddGhostOnInputConnected(Entity syncedRootEntity, BaseLiveAction liveAction, EntityVisibilityState initialState = EntityVisibilityState.GHOST)
		{
			// An existing ghost is reused when its product ID matches the device ID, so
			// reconnecting does not create another one.
			var ghost = RootEntities.Find(e => e.TryGetComponent(out GhostComponent gc) && gc.UserProductID == liveAction.DeviceID);
			switch (liveAction)
			{
				case BodyCaptureLiveAction:
					var liveInput = syncedRootEntity.GetComponentWithInterface<BaseLiveInputComponent>();
					if (ghost == null)
						ghost = EntityFactory.CreateBodyCaptureGhost(liveAction.name + " Ghost", liveInput, initialState);
					AddGhostToDictionaries(liveAction, liveInput, ghost);
					if (!IsLiveActionManuallyPaired(liveAction))
						PairNewtonWithBodyCapture(ghost.GetComponent<NewtonComponent>(), liveInput);
					break;
				case SmartgloveLiveAction:
					var smartglovesComponent = syncedRootEntity.GetComponent<SmartglovesComponent>();
					if (ghost == null)
						ghost = EntityFactory.CreateSmartglovesGhost(liveAction.name + " Ghost", smartglovesComponent, initialState);
					AddGhostToDictionaries(liveAction, smartglovesComponent, ghost);
					if (!IsLiveActionManuallyPaired(liveAction))
						PairNewtonWithSmartglove(ghost.GetComponent<NewtonComponent>(), smartglovesComponent);
					break;
				case FaceCaptureLiveAction:
					var faceCaptureComponent = syncedRootEntity.GetComponent<FaceCaptureComponent>();
					if (ghost == null)
						ghost = EntityFactory.CreateFaceCaptureGhost(liveAction.name + " Ghost", faceCaptureComponent, initialState);
					AddGhostToDictionaries(liveAction, faceCaptureComponent, ghost);
					if (!IsLiveActionManuallyPaired(liveAction))
						PairNewtonWithFaceCapture(ghost.GetComponent<NewtonComponent>(), faceCaptureComponent);
					break;
				case CoilProLiveAction _:
					// do nothing
					break;
				case GenericLiveAction _:
					_logger.Warning("we don't have a full support of a generic live input");
					break;
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Adds a live asset entity ghost to the scene as well as keeping a reference in the 'Connected' and 'actionEntity' Dictionaries.
		/// </summary>
		private void AddGhostToDictionaries(BaseLiveAction liveAction, BaseLiveInputComponent liveInputComponent, Entity ghostNewton)
		{
			// Add throws if this action is already mapped, so each action may get its ghost only
			// once.
			_baseLiveActionProductDictionary.Add(liveAction, liveInputComponent);

			AddEntityAsRoot(ghostNewton);

			// A device that reconnects with a new ghost replaces the earlier mapping.
			if (!_ghostInputConnectedDictionary.ContainsKey(liveInputComponent.DeviceID))
				_ghostInputConnectedDictionary.Add(liveInputComponent.DeviceID, ghostNewton.GetComponent<NewtonComponent>());
			else
				_ghostInputConnectedDictionary[liveInputComponent.DeviceID] = ghostNewton.GetComponent<NewtonComponent>();
		}
		
		private void UpdateEntityId(Entity entity, Guid newEntityId)
		{
			Indexer.UpdateEntityId(entity, newEntityId);
			entity.ChangeId(newEntityId);
		}

		private void UpdateComponentId(EntityComponent component, Guid newComponentId)
		{
			Indexer.UpdateComponentId(component, newComponentId);
			component.ChangeId(newComponentId);
		}



		#region Retargeting

		public void UpdateAllRetargetedCustomCharacters()
		{
			// First position offsets of non-retargeted custom characters, so those don't get overwritten by retargeting
			for(int i = 0; i < RootEntities.Count; i++)
			{
				var entity = RootEntities[i];
				if(entity.TryGetComponent(out UnpairedRetargetedSkinOffsetComponent rskComp))
				{
					// The position is written only when it differs by more than 0.0001, which
					// avoids a change on every frame.
					if(!entity.transform.position.AreEqualWithinPrecision(rskComp.Offset, 0.0001f))
					{
						entity.transform.position = rskComp.Offset;
					}
				}
			}

			for(int i = 0; i < RootEntities.Count; i++)
			{
				var entity = RootEntities[i];
				TryToUpdateRetargetedCustomCharacter(entity);
			}
		}

		public void TryToUpdateRetargetedCustomCharacter(Entity entity)
		{
			var skinSrcComp = entity.GetComponentInChildren<RetargetedSkinSourceComponent>();
			if(skinSrcComp != null && skinSrcComp.target.IsValid)
			{
				Vector3 posOffset = Vector3.Zero;

				var targetEnt = skinSrcComp.target.component.entity;
				var skinConfigs = targetEnt.GetComponent<RetargetedSkinConfigurationsComponent>();
				var retargetingConfigs = RetargetedSkinConfigurationsComponent.RetargetingConfigurations.DEFAULT;
				if(skinConfigs != null)
				{
					posOffset = skinConfigs.PositionOffset + skinConfigs.ScaleBasedPositionOffset;
					
					// A configurations component whose configurations are null falls back to the
					// defaults, just as a missing component does.
					retargetingConfigs = skinConfigs.configurations ?? RetargetedSkinConfigurationsComponent.RetargetingConfigurations.DEFAULT;
				}

				var sourceHumanoidComp = targetEnt.GetComponentInChildren<HumanoidComponent>();
				var targetHumanoidComp = entity.GetComponentInChildren<HumanoidComponent>();
				HumanoidRetargetingConstraint.Run(sourceHumanoidComp, targetHumanoidComp, retargetingConfigs);

				// The target character is placed at the source position plus the configured offset
				// and the scale-based offset.
				targetEnt.transform.SetWorldPosition(entity.transform.position + posOffset);

				// Apply face mesh retargeting
				if(entity.TryGetComponent(out NewtonComponent newton))
				{
					var newtonFaceMesh = newton.faceMeshComponentReference.component;
					var faceMeshCompCollection = targetEnt.GetComponentsInChildren<MeshBaseComponent>();
					foreach(var compBase in faceMeshCompCollection)
					{
						if(compBase.blendshapes.Length > 0 
							&& compBase.blendshapes[0].numberOfChannels >= 52) // ensure it is a faceMesh mesh component
						{
							FaceRetargetingConstraint.Run(compBase, newtonFaceMesh);
						}
					}
				}

				// visibility overwrite
				if (targetEnt.TryGetComponent(out AnimatableComponent targetAnimatable) &&
				    entity.TryGetComponent(out AnimatableComponent sourceAnimatable))
				{
					targetAnimatable.SetHumanoidMeshVisibilityState(sourceAnimatable.HumanoidMeshVisibilityState);
				}
			}
		}
		#endregion Retargeting

		public void StartLiveInputCheck()
		{
			foreach (var action in animation.sceneLiveActions)
			{
				// Actions that are not manually paired get a hidden ghost. Manually paired ones
				// get no visibility state.
				AddGhostOnInputConnected(action.GetSyncedLiveEntity(), action, !IsLiveActionManuallyPaired(action) ? EntityVisibilityState.HIDE : EntityVisibilityState.GHOST);
			}
			
			CheckGhostedDeviceConnectionStatus();
		}

		public bool TryGetGhostNewtonComponent(string deviceId, [MaybeNullWhen(false)] out NewtonComponent ghostNewtonComponent)
		{
			return _ghostInputConnectedDictionary.TryGetValue(deviceId, out ghostNewtonComponent);
		}

		public void CheckGhostedDeviceConnectionStatus()
		{
			foreach (var (action, input) in _baseLiveActionProductDictionary)
			{
				if(!IsLiveActionManuallyPaired(action))
				{
					try
					{
						if (_ghostInputConnectedDictionary.TryGetValue(input.DeviceID, out NewtonComponent ghostNewtonComponent))
						{
							EntityVisibilityState newVisibility = GetGhostVisibilityStateByAction(action);
							if(ghostNewtonComponent.animatableComponent.entityVisibilityState != newVisibility)
								ChangeGhostVisibility(ghostNewtonComponent.animatableComponent, newVisibility);
						}
					}
					catch(Exception ex)
					{
						_logger.Error(ex, "Failed to update ghosted device connection status");
					}
				}
			}
		}

		private void PairGhostWithInput(BaseLiveInputComponent liveInputComponent)
		{
			try
			{
				var ghostNewton = GetGhostNewtonComponent(liveInputComponent.DeviceID);
				
				switch (liveInputComponent)
				{
					case SmartglovesComponent suComp:
						PairNewtonWithSmartgloveInternal(ghostNewton, suComp, out _);
						break;
					case FaceCaptureComponent fcComp:
						PairNewtonWithFaceCapture(ghostNewton, fcComp);
						break;
					default:
						PairNewtonWithBodyCapture(ghostNewton, liveInputComponent);
						break;
				}
				
				// The ghost's action is found through its first animatable, so actions with no
				// animatables are skipped.
				var ghostAction = animation.sceneLiveActions.Find(e => e.animatables.Count > 0 && e.animatables[0].target.component == ghostNewton.animatableComponent)
				                  ?? throw new ArgumentNullException($"live action for ghost {ghostNewton.FriendlyName} is not found!");
				// After re-pairing, the ghost is shown only if its action is receiving live data.
				ChangeGhostVisibility(ghostNewton.animatableComponent, GetGhostVisibilityStateByAction(ghostAction));
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Failed to pair ghost with input {DeviceID}", liveInputComponent.DeviceID);
			}
		}

		private void UnpairGhostFromInput(BaseLiveInputComponent liveInputComponent)
		{
			try
			{
				var ghostNewton = GetGhostNewtonComponent(liveInputComponent.DeviceID);
				// The ghost is hidden before its device is taken from it.
				ChangeGhostVisibility(ghostNewton.animatableComponent, EntityVisibilityState.HIDE);
				switch (liveInputComponent)
				{
					case SmartglovesComponent suComp when suComp.IsRight:
						UnpairNewtonFromRightSmartglove(ghostNewton);
						break;
					case SmartglovesComponent:
						UnpairNewtonFromLeftSmartglove(ghostNewton);
						break;
					case FaceCaptureComponent:
						UnpairNewtonFromFaceCapture(ghostNewton);
						break;
					default:
						UnpairNewtonFromBodyCapture(ghostNewton);
						break;
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Failed to unpair ghost from input {DeviceID}", liveInputComponent.DeviceID);
			}
		}

		[return: MaybeNull]
		private NewtonComponent GetGhostNewtonComponent(string deviceID)
		{
			NewtonComponent ghostNewton = null;
			try
			{
				// A missing device ID is logged and null is returned. The callers catch the
				// exception that follows from that null.
				ghostNewton = _ghostInputConnectedDictionary[deviceID];
			}
			catch(Exception ex)
			{
				_logger.Error(ex, "A ghost for the product with ID {deviceID} was vanished unexpectedly.", deviceID);
			}

			return ghostNewton;
		}

		[IgnoreMember]
		private readonly Serilog.ILogger _logger = Abstractions.Helper.Logger.GetLogger<WorldBase>();

		private EntityVisibilityState GetGhostVisibilityStateByAction(BaseLiveAction inputAction)
		{
			return GetGhostVisibilityState(inputAction.IsDataReceiverLive());
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public EntityVisibilityState GetGhostVisibilityState(bool isLive)
		{
			return isLive ? EntityVisibilityState.GHOST : EntityVisibilityState.HIDE;
		}

		public void ChangeGhostVisibility(AnimatableComponent ghostAnimatable, EntityVisibilityState newState)
		{
			ghostAnimatable.SetEntityVisibilityState(newState);
			
			LiveActorClip ghostLiveActorClip = animation.sceneLiveActorClips.Find(e => e.mainTarget.component == ghostAnimatable)
			                                   ?? throw new ArgumentNullException("[ChangeGhostVisibility] clip for ghost is not found - liveActorClip");
			
			// add root action layer
			if(ghostLiveActorClip.GetRootAction() == null)
				ghostLiveActorClip.AddRootLayerIfNotExist();
			// The visibility is also keyed into the ghost clip's root action, so playback does not
			// reset it.
			ghostLiveActorClip.GetRootAction().ClearAndKeyProperty(newState, ghostAnimatable, "*MainTarget*", "entityVisibilityState");
		}
	}
}
