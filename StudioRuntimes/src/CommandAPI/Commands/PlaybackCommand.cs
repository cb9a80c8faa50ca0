/*
 * Applies the playback changes chosen by the ChangeFlag bits to the animator controller, then
 * reports the controller's resulting state. The scene's controller is preferred over the test
 * controller.
 */
using System.Threading.Tasks;
using Entities.Animator;
using Entities.Persistence;
using EntityTypes;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.CommandAPI.Commands
{
    public class PlaybackCommand : CommandAPIGenericCommand
    {
		public const string COMMAND_NAME = "playback";

		private readonly StudioScene _scene;

		public PlaybackCommand(StudioScene scene)
        {
            _scene = scene;
        }

		public PlaybackCommand(WorldAnimatorController animatorController)
		{
			TestAnimatorController = animatorController;
		}
		public override Task<ResponseMessage> ExecuteCommand(string message)
		{
			ResponseMessage response;

			// Any conversion result other than Success, including an empty body, returns Success
			// with "No Playback Input" and leaves the controller unchanged.
			if (ConvertMessageToInput(out CommandAPIPlaybackInput input, message) !=
			    CommandApiResponseCodes.Success) {

				response = ResponseMessage.Create(CommandApiResponseCodes.Success, "No Playback Input");
				return Task.FromResult(response);
			}

			var animatorController = _scene?.worldAnimatorController ?? TestAnimatorController;

			// Play or Pause runs only when the requested state differs from the current one and no
			// recording is under way.
			if (input.ChangeFlag.HasFlag(CommandAPIPlaybackChange.IsPlaying)
				&& input.IsPlaying != animatorController.isPlaying 
				&& !animatorController.isRecording) {

				if (input.IsPlaying) {
					animatorController.Play();
				} else {
					animatorController.Pause();
				}
			}

			// If both frame flags are set, FirstFrame wins. A CurrentTime change runs afterwards,
			// so it decides the final position.
			if (input.ChangeFlag.HasFlag(CommandAPIPlaybackChange.FirstFrame)) {
				animatorController.GoToFirstFrame();
			} else if (input.ChangeFlag.HasFlag(CommandAPIPlaybackChange.LastFrame)) {
				animatorController.GoToLastFrame();
			}

			if (input.ChangeFlag.HasFlag(CommandAPIPlaybackChange.CurrentTime)) {
				animatorController.GoTo(new TimeLong(input.CurrentTime), false);
			}

			if (input.ChangeFlag.HasFlag(CommandAPIPlaybackChange.PlaybackSpeed)) {
				animatorController.PlaybackSpeedMultiplier = input.PlaybackSpeed;
			}

			response = ResponseMessage.Create(CommandApiResponseCodes.Success, "Playback updated");
			// The order is fixed: current seconds, playing as 1 or 0, min seconds, max seconds,
			// speed multiplier.
			response.parameters =
				new object[] {
					animatorController.currentTime.GetSeconds(),
					animatorController.isPlaying ? 1 : 0, 
					animatorController.minTime.GetSeconds(),
					animatorController.maxTime.GetSeconds(),
					animatorController.PlaybackSpeedMultiplier
				};

			return Task.FromResult(response);
		}
	}
}
