/*
 * Resolves a tracker request to a live actor clip and answers with the position and rotation of
 * the requested bone, binding the tracker to that actor unless the request is query-only. The
 * input is parsed and its bone name resolved first, then the actor comes either from the first
 * clip with a valid body capture and actor or from the clip paired with the live action whose
 * device ID matches. When binding, the actor guid is written into the input before it is
 * forwarded, so the receiver sees which actor to bind. Forwarding goes to the scene, or to a test
 * handler when the command was built from a world instead.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using Entities.Animation.Actions.LiveActions;
using EntityTypes.CommandApiTypes;
using Entities.Components;
using Entities.Persistence;

namespace StudioRuntimes.CommandAPI.Commands
{
    /// <summary>
    /// Handles "tracker": binds a tracker to an actor bone, or with isQueryOnly only reports the
    /// target transform without binding.
    /// </summary>
    public class TrackerCommand : CommandAPIGenericCommand
    {
        public const string COMMAND_NAME = "tracker";

        readonly StudioScene _scene;

        private event EventHandler<CommandAPITrackerInput> testCommand;

        public TrackerCommand(StudioScene scene)
        {
            _scene = scene;
        }

        /// <summary>
        /// Test constructor: with no scene, EmitCommand raises the supplied handler with testWorld
        /// as sender instead of calling the scene.
        /// </summary>
        public TrackerCommand(World world, EventHandler<CommandAPITrackerInput> action)
        {
            testWorld = world;
            testCommand += action;
        }

        public override Task<ResponseMessage> ExecuteCommand(string message)
        {
            // A parse failure returns the parser's own response code rather than a fixed one.
            CommandApiResponseCodes result = ConvertMessageToInput(out CommandAPITrackerInput input, message);
            if (result != CommandApiResponseCodes.OK)
            {
                var invalidResponse = ResponseMessage.Create(result);
                return Task.FromResult(invalidResponse);
            }

            // The bone name has to resolve to an index before any lookup, because the no-device
            // path indexes bones by it.
            if (!input.UpdateBoneAttached())
            {
                Logger.GetLogger<TrackerCommand>().Warning("[TrackerCommand] invalid bone name");
                result = CommandApiResponseCodes.CannotParseBoneIndex;
                var invalidResponse = ResponseMessage.Create(result);
                return Task.FromResult(invalidResponse);
            }

            // The scene's world wins over testWorld, so a command built from a scene ignores
            // testWorld.
            World world = _scene?.world ?? testWorld;
            if (world == null)
            {
                return Task.FromResult(ResponseMessage.Create(CommandApiResponseCodes.NoLocalWorldReference));
            }

            // With no device ID, the first clip that has both a valid body capture and a valid
            // actor is used.
            if (string.IsNullOrEmpty(input?.deviceID))
            {
                var firstNewton = world.animation.sceneLiveActorClips
                                       .FirstOrDefault(x => x.pairedBodyCapture.IsValid && x.newton.IsValid)
                                      ?.newton.component;
                if (firstNewton is not null)
                {
                    if (!input.isQueryOnly)
                    {
                        // actorGuid is set only on the binding path; query-only requests leave it
                        // as parsed, and EmitCommand is not called.
                        input.actorGuid = firstNewton.guid;

                        EmitCommand(input);
                    }

                    var TrackerBindedResponse = ResponseMessage.Create(CommandApiResponseCodes.OK, "Tracker binded");
                    // This path reports the transform of the requested bone.
                    TransformComponent target = firstNewton.humanoidComponent.GetBoneEntity(input.boneAttachedIndex).transform;
                    TrackerBindedResponse.parameters = new object[2] { target.position, target.rotation };
                    return Task.FromResult(TrackerBindedResponse);
                }

                return Task.FromResult(ResponseMessage.Create(CommandApiResponseCodes.NoPairedLiveActor));
            }

            // Find returns the first live action whose DeviceID equals the input exactly; with no
            // match, or no clip paired to it, the request ends with InvalidDeviceID.
            BaseLiveAction liveAction = world.animation.sceneLiveActions.Find(x => x.DeviceID == input.deviceID);
            var liveActorClip = liveAction != null ? world.animation.sceneLiveActorClips.Find(x => x.IsLiveActionPaired(liveAction)) : null;

            if (liveActorClip != null)
            {
                if (!input.isQueryOnly)
                {
                    // The guid comes from the same clip whose bone transform is reported below, so
                    // the bound actor and the reported bone belong to one actor.
                    input.actorGuid = liveActorClip.newton.component.guid;

                    EmitCommand(input);
                }

                // This path, like the one without a device, reports the transform of the requested bone.
                TransformComponent target = liveActorClip.newton.component.humanoidComponent.GetBoneEntity(input.boneAttachedIndex).transform;
                var TrackerBindedResponse = ResponseMessage.Create(CommandApiResponseCodes.OK, "Tracker binded");
                TrackerBindedResponse.parameters = new object[2] { target.position, target.rotation };
                return Task.FromResult(TrackerBindedResponse);
            }

            return Task.FromResult(ResponseMessage.Create(CommandApiResponseCodes.InvalidDeviceID));
        }

        /// <summary>
        /// The scene takes priority; the test event is raised only when there is no scene and
        /// testWorld is set, and with neither nothing is emitted.
        /// </summary>
        void EmitCommand(CommandAPITrackerInput input)
        {
            if (_scene != null)
            {
                _scene.InvokeTracker(input);
                return;
            }
            if (testWorld is not null)
            {
                testCommand?.Invoke(testWorld, input);
            }
        }
    }
}
