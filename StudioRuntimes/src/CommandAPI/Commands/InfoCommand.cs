/*
 * Reports parts of the world's state as a flat parameter array. Each requested section adds a
 * label, a count and then one entry per item. The input flags choose the sections, and the
 * sections always appear in the order devices, clips, actors, characters. An empty body uses the
 * input type's default flags. A parse failure returns only the conversion code and text, with no
 * parameters.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Entities.Helper;
using Entities.Persistence;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.CommandAPI.Commands
{
    public class InfoCommand : CommandAPIGenericCommand
    {
        public const string COMMAND_NAME = "info";
        private readonly StudioScene _scene;

        public InfoCommand(StudioScene scene) {
            _scene = scene;
        }

        public InfoCommand(World world) {
            testWorld = world;
        }

        public override Task<ResponseMessage> ExecuteCommand(string message) {
            var convertingCode = ConvertMessageToInput(out CommandAPIInfoInput input, message);
            // The response starts with the conversion code and its text. A Success or
            // InputNotFound code is kept even when data is appended.
            ResponseMessage response = ResponseMessage.Create(convertingCode, CommandApiResponseText.GetText(convertingCode));

            switch (convertingCode) {
                case CommandApiResponseCodes.Success:
                case CommandApiResponseCodes.InputNotFound:
                    var world = _scene?.world ?? testWorld;
                    // With no world, the parameters are left unset while the code stays unchanged.
                    if (world != null) {
                        List<object> parameters = new List<object>();
                        // For two devices this adds ["DevicesIDs", 2, id1, id2]. Clients read the
                        // count to know how many entries follow each label.
                        if (input.DoDevicesInfo) {
                            var deviceIds = world.GetListOfLiveProductIDs();
                            parameters.Add("DevicesIDs");
                            parameters.Add(deviceIds.Count);
                            foreach (var id in deviceIds) { parameters.Add(id); }
                        }
                        if (input.DoClipsInfo) {
                            var clipCount = world.animation.sceneAnimationClips.Count;
                            parameters.Add("Clips");
                            parameters.Add(clipCount);
                            for (int i = 0; i < clipCount; ++i) {
                                parameters.Add(world.animation.sceneAnimationClips[i].name);
                            }
                        }
                        if (input.DoActorsInfo) {
                            var actors = WorldHelper.GetActors(world);
                            var actorCount = actors.Count;
                            parameters.Add("Actors");
                            parameters.Add(actorCount);
                            foreach(var actor in actors) { parameters.Add(actor.name); }
                        }
                        if (input.DoCharactersInfo) {
                            var characters = WorldHelper.GetCharacters(world);
                            var charCount = characters.Count;
                            parameters.Add("Characters");
                            parameters.Add(charCount);
                            foreach (var character in characters) { parameters.Add(character.name); }
                        }

                        response.parameters = parameters.ToArray();
                    }
                    break;
            }

            return Task.FromResult(response);
        }
    }
}
