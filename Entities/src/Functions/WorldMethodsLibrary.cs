/*
 * Builds, on a background task, a copy of a world posed at the middle of its active clip. The
 * world is cloned through the serializer. The clone's clip player is then found by guid, and clips
 * without a valid main target get the first root entity's AnimatableComponent as their target.
 * That player becomes the clone's active clip, and playback is placed halfway through the first
 * valid clip.
 */
using System.Linq;
using System.Threading.Tasks;
using Entities.Animation;
using Entities.Persistence;
using Entities.Persistence.Serializer;

namespace Entities.Functions
{
	public class WorldMethodsLibrary
	{
		[System.Obsolete("Only used as a test function")]
		public static async Task<World> CreateSingleFrameWorld(World world)
		{
			return await Task.Run(() =>
			{
				var cloneWorld = WorldSerializer.Clone(world);
				//repair the active clip
				if (world.activeClip != null)
				{
					// The clone's clip player is matched to the source's active clip by guid, not
					// by reference.
					var matchingIClipPlayer = cloneWorld.animation.sceneAnimationClips.FirstOrDefault((x) => x.guid == world.activeClip.guid);
					// The fallback target is the AnimatableComponent of the first root entity that
					// has one. When there is none, the active clip is not set on the clone.
					var mainAnimatebleComponentTarget = cloneWorld.RootEntities.FirstOrDefault((x) => x.GetComponent<Components.Animation.AnimatableComponent>() != null)?.GetComponent<Components.Animation.AnimatableComponent>();
					if (matchingIClipPlayer != null && mainAnimatebleComponentTarget != null)
					{
						foreach (var clip in matchingIClipPlayer.GetClips())
						{
							if (!clip.HasValidMainTarget())
							{
								clip.SetMainTarget(mainAnimatebleComponentTarget);
							}
						}

						cloneWorld.SetActiveClip(matchingIClipPlayer);
					}
				}

				if (cloneWorld.activeClip != null && cloneWorld.activeClip.HasClips())
				{
					var clipTimes = cloneWorld.activeClip.GetFirstValidClip().GetPlayRange();
					// Midpoint of the play range; for example, a range from 2 to 6 gives 4.
					var timeToBeInTheMiddle = (clipTimes.start + clipTimes.end) * 0.5;

					cloneWorld.PlaybackAtTime(timeToBeInTheMiddle);
				}

				return cloneWorld;
			});
		}
	}
}
