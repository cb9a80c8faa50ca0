/*
 * Renames an animation clip and its backing asset as one bundled command. Do records the clip
 * rename first and then the asset rename, both with the same name. This class declares no Undo
 * override.
 */
using StudioRuntimes.FileAPI.Scene;
using EntitiesUserFunctions;
using Entities.Animation;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Interfaces;
using JalvorixTeams.models.assets;

namespace StudioRuntimes.StudioUserFunctions
{
    public class RenameClipStudioCommand : BundleCommands
    {
        private readonly SceneAPI _sceneApi;
        private readonly AnimationClip _clip;
        private readonly string _name;
        private readonly RmpAsset _rmpAsset;

        public RenameClipStudioCommand(SceneAPI sceneApi, AnimationClip clip, string name, RmpAsset rmpAsset)
        {
            _sceneApi = sceneApi;
            _clip = clip;
            _name = name;
            _rmpAsset = rmpAsset;
        }

        protected override void Do()
        {
            Do(new RenameClipCommand(_clip, _name));
            Do(new RenameRmpAssetCommand(_sceneApi, _rmpAsset, _name));
        }
    }
}
