/*
 * Handles a start-recording request by inspecting every live action in the world and either
 * starting a recording or reporting why not. With no action recording, a start needs at least one
 * manually paired action. It then sends the parsed input on to the scene, or to the test event
 * when built from a bare world, and replies with start time 0. If something is already recording,
 * it replies AlreadyRecording, with the elapsed ticks since the recording system started when a
 * paired action is the one recording.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using EntityTypes.CommandApiTypes;
using Entities.Abstractions.Helper;
using Entities.Animation.Actions.LiveActions;
using Entities.Persistence;

using Serilog;

namespace StudioRuntimes.CommandAPI.Commands
{
    public class StartRecordingCommand : CommandAPIGenericCommand
    {
        public const string COMMAND_NAME = "recording/start";

        readonly StudioScene _scene;

        readonly ILogger _logger;

        /// <summary>
        /// Handler given by the world-only constructor; raised instead of the scene when no scene
        /// is set.
        /// </summary>
        private event EventHandler<CommandAPIRecordingInput> testCommand;

        public StartRecordingCommand(StudioScene scene)
        {
            _logger = Logger.GetLogger<StartRecordingCommand>();
            _scene = scene;
        }

        public StartRecordingCommand(World world, EventHandler<CommandAPIRecordingInput> action)
        {
            _logger = Logger.GetLogger<StartRecordingCommand>();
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
                    // A failed time span conversion is logged, but the request still goes on to
                    // start the recording.
                    if (!input.UpdateTimeSpan())
                    {
                        result = CommandApiResponseCodes.InvalidPoseTimespanTypeConversion;
                        _logger.Error(CommandApiResponseText.GetText(result));
                    }

                    World world = _scene?.world ?? testWorld;
                    if (world is null)
                    {
                        _logger.Error("Local world reference is not set");
                        response = ResponseMessage.Create(CommandApiResponseCodes.NoLocalWorldReference, "Local world reference is not set");
                        return Task.FromResult(response);
                    }

                    if (world.animation.sceneLiveActions.Count == 0)
                    {
                        response = ResponseMessage.Create(CommandApiResponseCodes.NoLiveActions);
                        return Task.FromResult(response);
                    }

                    bool anyCurrentlyRecordingLiveAction = false;
                    bool anyPairedLiveAction = false;
                    BaseLiveAction currentlyPairedAndRecordingLiveAction = null;

                    // One pass gathers whether any action is recording, whether any is manually
                    // paired, and a paired action that is recording; if several qualify, the last
                    // one wins.
                    foreach (BaseLiveAction baseLiveAction in world.animation.sceneLiveActions)
                    {
                        anyCurrentlyRecordingLiveAction =
                            anyCurrentlyRecordingLiveAction || baseLiveAction.isRecording;

                        bool isPaired = world.IsLiveActionManuallyPaired(baseLiveAction);
                        anyPairedLiveAction |= isPaired;

                        if (baseLiveAction.isRecording && isPaired)
                        {
                            currentlyPairedAndRecordingLiveAction = baseLiveAction;
                        }
                    }

                    // Decision: nothing recording and nothing paired → NoPairedLiveAction; nothing
                    // recording but something paired → start; anything recording →
                    // AlreadyRecording.
                    if (!anyCurrentlyRecordingLiveAction)
                    {
                        if (!anyPairedLiveAction)
                        {
                            response = ResponseMessage.Create(CommandApiResponseCodes.NoPairedLiveAction);
                        }
                        else
                        {
                            response = ResponseMessage.Create(CommandApiResponseCodes.OK, "Recording started");
                            // A fresh start reports start time 0.
                            response.SetStartTime(0);
                            EmitCommand(input);
                        }
                    }
                    else
                    {
                        response = ResponseMessage.Create(CommandApiResponseCodes.AlreadyRecording);
                        response.SetStartTime(0);

                        if (currentlyPairedAndRecordingLiveAction != null)
                        {
                            // Reports how long the current recording has run, in Stopwatch ticks
                            // since the recording system started.
                            response.SetStartTime(Stopwatch.GetTimestamp() - world.recordingDuration.recordingSystemStart);
                        }
                        else
                        {
                            _logger.Error($"[CommandAPI::StartRecordingCommand] currentlyPairedAndRecordingLiveAction is null, when it should not. Responding with zero start time");
                        }
                    }

                    return Task.FromResult(response);
            }

            // Any other conversion code is sent back as is, with nothing started.
            response = ResponseMessage.Create(result);
            return Task.FromResult(response);
        }

        /// <summary>
        /// The scene takes priority; the test handler runs only when there is no scene, with the
        /// test world as sender.
        /// </summary>
        void EmitCommand(CommandAPIRecordingInput input)
        {
            if (_scene != null)
            {
                _scene.InvokeStartRecording(input);
                return;
            }
            if (testWorld is not null)
            {
                testCommand?.Invoke(testWorld, input);
            }
        }
    }
}
