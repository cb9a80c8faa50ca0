/*
 * Handles a stop-recording request: once the input is parsed, it forwards a stop to the scene, or
 * to the test event, only when some live action in the world is recording; otherwise it replies
 * NotRecording. A failed time span conversion is logged but doesn't block the stop. Codes other
 * than OK and InvalidInputParams are returned unchanged.
 */
using System;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using Entities.Animation.Actions.LiveActions;
using Entities.Persistence;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.CommandAPI.Commands
{
    public class StopRecordingCommand : CommandAPIGenericCommand
    {
        public const string COMMAND_NAME = "recording/stop";

        private readonly StudioScene _scene;

        private event EventHandler<CommandAPIRecordingInput> testCommand;

        public StopRecordingCommand(StudioScene scene)
        {
            _scene = scene;
        }

        public StopRecordingCommand(World world, EventHandler<CommandAPIRecordingInput> action)
        {
            testWorld = world;
            testCommand += action;
        }

        public override Task<ResponseMessage> ExecuteCommand(string message)
        {
            ResponseMessage response;
            CommandApiResponseCodes result = ConvertMessageToInput(out CommandAPIRecordingInput input, message);

            switch (result)
            {
                case CommandApiResponseCodes.OK:
                case CommandApiResponseCodes.InvalidInputParams: // Workaround a Retargeter Studio's bug
                    if (!input.UpdateTimeSpan())
                    {
                        result = CommandApiResponseCodes.InvalidPoseTimespanTypeConversion;
                        Logger.GetLogger<StopRecordingCommand>().Error(CommandApiResponseText.GetText(result));
                    }

                    World world = _scene?.world ?? testWorld;
                    if (world is null)
                    {
                        Logger.GetLogger<StopRecordingCommand>().Error("Local world reference is not set");
                        response = ResponseMessage.Create(CommandApiResponseCodes.NoLocalWorldReference, "Local world reference is not set");
                        return Task.FromResult(response);
                    }

                    // A single recording action is enough to send the stop for the whole request.
                    if (world.animation.sceneLiveActions.Exists(x => x.isRecording))
                    {
                        EmitCommand(input);
                        response = ResponseMessage.Create(CommandApiResponseCodes.OK, "Recording stopped");
                    }
                    else
                    {
                        response = ResponseMessage.Create(CommandApiResponseCodes.NotRecording);
                    }
                    return Task.FromResult(response);
            }

            response = ResponseMessage.Create(result);
            return Task.FromResult(response);
        }

        /// <summary>
        /// The scene takes priority; otherwise the test handler is raised with the test world as
        /// sender.
        /// </summary>
        void EmitCommand(CommandAPIRecordingInput input)
        {
            if (_scene != null)
            {
                _scene.InvokeStopRecording(input);
                return;
            }
            if (testWorld is not null)
            {
                testCommand?.Invoke(testWorld, input);
            }
        }
    }
}
