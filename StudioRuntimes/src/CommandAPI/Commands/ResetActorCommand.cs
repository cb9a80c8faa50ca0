/*
 * Resets the root position of a live actor to the origin, picking the actor by device ID or, when
 * none is given, the first live actor clip that has a paired body capture. When no clip with a
 * newton component matches, it checks whether the device ID belongs to a left or right smartglove
 * and answers GlovesOnly; otherwise it answers InvalidDeviceID. Response codes other than OK and
 * InvalidInputParams are returned unchanged, with their standard text.
 */
using System.Numerics;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Persistence;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.CommandAPI.Commands
{
    public class ResetActorCommand : CommandAPIGenericCommand
    {
        public const string COMMAND_NAME = "resetactor";
        private readonly StudioScene _scene;

        public ResetActorCommand(StudioScene scene)
        {
            _scene = scene;
        }

        public ResetActorCommand(World world)
        {
            testWorld = world;
        }

        public override Task<ResponseMessage> ExecuteCommand(string content)
        {
            CommandApiResponseCodes result = ConvertMessageToInput(out CommandAPIResetActorInput input, content);
            // This reply, with the code's standard text, is what gets returned for any conversion
            // code the switch doesn't handle.
            ResponseMessage response = ResponseMessage.Create(result, CommandApiResponseText.GetText(result));
            switch (result)
            {
                case CommandApiResponseCodes.OK:
                case CommandApiResponseCodes.InvalidInputParams: // Workaround a Retargeter Studio's bug
                    World world = _scene?.world ?? testWorld;
                    if (world is null)
                    {
                        Logger.GetLogger<ResetActorCommand>().Error("Local world reference is not set");
                        response = ResponseMessage.Create(CommandApiResponseCodes.GenericError);

                        return Task.FromResult(response);
                    }

                    LiveActorClip first = null;
                    // With no device ID, the first clip in scene order that has a body capture
                    // component wins.
                    if (string.IsNullOrEmpty(input.deviceID))
                    {
                        foreach (LiveActorClip x in world.animation.sceneLiveActorClips)
                        {
                            if (x.pairedBodyCapture.component != null)
                            {
                                first = x;
                                break;
                            }
                        }
                    }
                    else
                    {
                        first = world.animation.sceneLiveActorClips.Find(x => x.pairedBodyCapture.component?.DeviceID == input.deviceID);
                    }

                    // A match without a newton component has nothing to reset and is reported the
                    // same way as a missing match.
                    if (first == null || first.newton.component is null)
                    {
                        // Figure out error to sends back
                        LiveActorClip glove = world.animation.sceneLiveActorClips.Find(
                            x => x.pairedSmartgloveLeft.component?.DeviceID == input.deviceID);
                        LiveActorClip gloveRight = world.animation.sceneLiveActorClips.Find(
                            x => x.pairedSmartgloveRight.component?.DeviceID == input.deviceID);
                        // The device is a hand tracker only, nothing to reset.
                        if (glove != null || gloveRight != null)
                        {
                            response = ResponseMessage.Create(CommandApiResponseCodes.GlovesOnly);
                            return Task.FromResult(response);
                        }

                        // Format Error
                        Logger.GetLogger<ResetActorCommand>().Warning("Cannot find any live actor clips by device ID: " + input.deviceID);
                        response = ResponseMessage.Create(CommandApiResponseCodes.InvalidDeviceID);
                        return Task.FromResult(response);
                    }

                    // Moves the actor's root back to the zero vector; only this path replies with
                    // the success text.
                    first.newton.component.ResetPosition(Vector3.Zero);
                    response = ResponseMessage.Create(CommandApiResponseCodes.OK, "Actor position has been reset");
                    return Task.FromResult(response);
            }

            return Task.FromResult(response);
        }
    }
}
