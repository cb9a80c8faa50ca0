/*
 * Forwards a live-stream request to the scene, or to a test event if there is no scene. The reply
 * carries the conversion code and its text. An empty body still forwards a default input, while a
 * parse failure forwards nothing.
 */
using System;
using System.Threading.Tasks;
using Entities.Persistence;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.CommandAPI.Commands
{
	public class LiveStreamCommand : CommandAPIGenericCommand
	{
		public const string COMMAND_NAME = "livestream";

		private readonly StudioScene _scene;

		private event EventHandler<CommandAPILiveStreamInput> _testCommand;

		public LiveStreamCommand(StudioScene scene)
		{
			_scene = scene;
		}

		public LiveStreamCommand(World world, EventHandler<CommandAPILiveStreamInput> action)
		{
			testWorld = world;
			_testCommand += action;
		}
		public override Task<ResponseMessage> ExecuteCommand(string message)
		{
			var convertingCode = ConvertMessageToInput(out CommandAPILiveStreamInput input, message);
			ResponseMessage response = ResponseMessage.Create(convertingCode, CommandApiResponseText.GetText(convertingCode));

			switch (convertingCode) {
				case CommandApiResponseCodes.Success:
				case CommandApiResponseCodes.InputNotFound:
					// If neither a scene nor a test handler is present, nothing is invoked, but
					// the response is still returned.
					if(_scene != null)
						_scene.InvokeLiveStreamCommand(input);
					else if(_testCommand != null)
						_testCommand(testWorld, input);

					return Task.FromResult(response);
			}

			return Task.FromResult(response);
		}		
    }
}
