/*
 * Holds a world's animation data in MessagePack-keyed lists: standalone clips, clips belonging to
 * groups, clip groups, live actor clips and live actions. An unserialized cache combines
 * standalone clips and groups into one list of clip players; the add and remove methods keep it in
 * step, and OnDeserialize rebuilds it after re-linking every item to the world. Lookup helpers
 * search the live actions by target or by any reference, and Dispose disposes each live action.
 */
using System.Collections.Generic;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Components.Animation;
using MessagePack;
using Serilog;

namespace Entities.Persistence.IWorld {
	[MessagePackObject()]
	public class WorldAnimationContainer : System.IDisposable
	{
		[IgnoreMember] private readonly ILogger _logger;

		/// <summary>
		/// Only clips with no group; clips inside a group are kept in baseSceneGroupAnimationClips
		/// instead.
		/// </summary>
		[Key("sceneClips")] private readonly EventList<BaseClip> baseSceneClips = new EventList<BaseClip>();

		[Key("sceneAnimationClips")] public readonly EventList<BaseClip> baseSceneGroupAnimationClips = new EventList<BaseClip>();
		
		[Key("sceneClipGroups")] private readonly EventList<ClipGroup> baseSceneClipGroups = new EventList<ClipGroup>();

		/// <summary>
		/// Combined player list of standalone clips and whole groups; it is not serialized and is
		/// filled again in OnDeserialize.
		/// </summary>
		[IgnoreMember] private readonly EventList<IClipPlayer> cachedSceneAnimationClips = new EventList<IClipPlayer>();

		[IgnoreMember] public IReadOnlyEventList<IClipPlayer> sceneAnimationClips => cachedSceneAnimationClips;

		[Key("liveClips")] public readonly EventList<LiveActorClip> sceneLiveActorClips = new EventList<LiveActorClip>();
		[Key("sceneActions")] public readonly EventList<BaseLiveAction> sceneLiveActions = new EventList<BaseLiveAction>();

		[IgnoreMember]
		public IClipPlayer activeClipReference { get; set; }

		/// <summary>
		/// Exposes the standalone clip list, not the combined cache, as an untyped event list.
		/// </summary>
		public IEventList GetSceneAnimationClipsEventListSource()
		{
			return baseSceneClips;
		}

		[SerializationConstructor] public WorldAnimationContainer() : this(Logger.GetLogger()) { }

		public WorldAnimationContainer(ILogger logger)
		{
			// logger must not be null, because ForContext is called on it directly.
			_logger = logger.ForContext<WorldAnimationContainer>();
		}

		public BaseLiveAction FindLiveActionFor(AnimatableComponent animatable)
		{
			// Matches only an action whose live target component is this animatable;
			// FindAnyLiveActionFor uses the wider HaveAnyReferenceTo test.
			return sceneLiveActions.Find(x => x.liveTargetReference.component == animatable);
		}
		public CoilProLiveAction GetCoilProLiveAction()
		{
			// The cast throws if an action of another type carries this product id; when nothing
			// matches, the null result passes through the cast unchanged.
			return (CoilProLiveAction)sceneLiveActions.Find(x => x.ProductID == JalvorixCaptureTools.InternalInputDeviceConst.COIL_PRO_PLUGIN_ID);
		}

		public BaseLiveAction FindAnyLiveActionFor(AnimatableComponent animatable)
		{
			return sceneLiveActions.Find(x => x.HaveAnyReferenceTo(animatable));
		}

		public void OnDeserialize(World world)
		{
			foreach(var liveAction in sceneLiveActions) {
				liveAction.Deserialize(world);
			}

			foreach(var liveAction in sceneLiveActions) {
				liveAction.Deserialize(world);
			}

			foreach(BaseClip seqClip in baseSceneClips) {
				seqClip.Deserialize(world);
			}

			foreach(BaseClip seqSubClip in baseSceneGroupAnimationClips) {
				seqSubClip.Deserialize(world);
			}

			foreach(ClipGroup clipGroup in baseSceneClipGroups) {
				clipGroup.Deserialize(world);
			}

			// Reapply the serialized clips and groups (that have been deserialized) to a common list
			cachedSceneAnimationClips.Clear();
			// The cache is filled only after the clips and groups above have been deserialized, so
			// it holds re-linked objects, with standalone clips first and groups after them.
			cachedSceneAnimationClips.AddRange(baseSceneClips.ConvertAll(x => (IClipPlayer)x));
			
			cachedSceneAnimationClips.AddRange(baseSceneClipGroups.ConvertAll(x => (IClipPlayer)x));

			foreach(LiveActorClip seqLiveActorClip in sceneLiveActorClips) {
				seqLiveActorClip.Deserialize(world);
			}

			activeClipReference?.Deserialize(world);
		}

		/// <summary>
		/// Routes by clipGroupReference: a clip with no group goes into both the standalone list
		/// and the cache, while a grouped clip goes only into the group clip list, because its
		/// group stands for it in the cache.
		/// </summary>
		public void AddAnimationClip(AnimationClip clip)
		{
			// If clip is not inside a group
			if(clip.clipGroupReference == null) {
				// No duplicates
				if(!baseSceneClips.Contains(clip)) {
					baseSceneClips.Add(clip);
					cachedSceneAnimationClips.Add(clip);
				}
			} else {
				if(!baseSceneGroupAnimationClips.Contains(clip)) {
					baseSceneGroupAnimationClips.Add(clip);
				}
			}
		}

		/// <summary>
		/// The group's clips are appended without a duplicate check; only the group itself enters
		/// the cache.
		/// </summary>
		public void AddAnimationClipGroup(ClipGroup clipGroup)
		{
			if(!baseSceneClipGroups.Contains(clipGroup)) {
				baseSceneClipGroups.Add(clipGroup);
				
				// Add all clips to overview too
				foreach(AnimationClip animationClip in clipGroup.GetClips()) {
					baseSceneGroupAnimationClips.Add(animationClip);
				}
				
				cachedSceneAnimationClips.Add(clipGroup);
			}
		}
		
		/// <summary>
		/// Neither method checks for duplicates or touches the cache.
		/// </summary>
		public void AddClipGroupDependencyTake(AnimationClip clip)
		{
			baseSceneGroupAnimationClips.Add(clip);
		}

		public void AddClipGroupStandalone(ClipGroup clipGroup)
		{
			baseSceneClipGroups.Add(clipGroup);
		}

		/// <summary>
		/// Items that are neither an AnimationClip nor a ClipGroup are skipped without a warning.
		/// </summary>
		public void AddAnimationClips(IEnumerable<IClipPlayer> clips)
		{
			foreach(IClipPlayer clip in clips) {
				if(clip is AnimationClip animationClip) {
					AddAnimationClip(animationClip);
				} else if(clip is ClipGroup animationClipGroup) {
					AddAnimationClipGroup(animationClipGroup);
				}
			}
		}

		public void Remove(IClipPlayer clip)
		{
			// A clip that lives only in the group clip list is not found here, so removing it has
			// no effect.
			if(clip is AnimationClip animationClip) {
				if(baseSceneClips.Contains(animationClip)) {
					baseSceneClips.Remove((object)clip);

					if(cachedSceneAnimationClips.Contains(clip)) {
						cachedSceneAnimationClips.Remove(clip);
					}
				}
			} else if(clip is ClipGroup animationClipGroup) {
				if(baseSceneClipGroups.Contains(animationClipGroup)) {
					baseSceneClipGroups.Remove(animationClipGroup);

					// Removing a group also takes its current clips out of the group clip list.
					foreach(AnimationClip animationClip2 in animationClipGroup.GetClips()) {
						baseSceneGroupAnimationClips.Remove(animationClip2);
					}
					
					if(cachedSceneAnimationClips.Contains(animationClipGroup)) {
						cachedSceneAnimationClips.Remove(animationClipGroup);
					}
				}
			} else {
				_logger.Warning("It was neither a Clip nor a Clip Group!");
			}
		}

		public void Clear()
		{
			baseSceneClips.Clear();
			cachedSceneAnimationClips.Clear();
			sceneLiveActions.Clear();
			sceneLiveActorClips.Clear();
			// Live actions are dropped from their list without being disposed.
			activeClipReference = null;
		}

		public void Dispose()
		{
			// The lists stay filled after disposal; only each live action is released.
			foreach(BaseLiveAction liveAction in sceneLiveActions) {
				liveAction.Dispose();
			}
		}
	}
}
