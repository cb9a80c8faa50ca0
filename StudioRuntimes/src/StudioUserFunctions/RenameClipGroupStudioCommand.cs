/*
 * Renames a clip group and its backing asset as one bundled command. Do records a clip-group
 * rename followed by an asset rename, both using the same name. This class declares no Undo
 * override.
 */
using StudioRuntimes.FileAPI.Scene;
using EntitiesUserFunctions;
using Entities.Animation.ClipPlayer;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Interfaces;
using JalvorixTeams.models.assets;

namespace StudioRuntimes.StudioUserFunctions
{
    public class RenameClipGroupStudioCommand : BundleCommands
    {
        private readonly SceneAPI _sceneApi;
        private readonly ClipGroup _clipGroup;
        private readonly string _name;
        private readonly RmpAsset _rmpAsset;

        public RenameClipGroupStudioCommand(SceneAPI sceneApi, ClipGroup clipGroup, string name, RmpAsset rmpAsset)
        {
            _sceneApi = sceneApi;
            _clipGroup = clipGroup;
            _name = name;
            _rmpAsset = rmpAsset;
        }

        protected override void Do()
        {
            Do(new RenameClipGroupCommand(_clipGroup, _name));
            Do(new RenameRmpAssetCommand(_sceneApi, _rmpAsset, _name));
        }
    }
}
