/*
 * Renames an entity and its RmpAsset to one new name as a single bundled command. Do passes an
 * entity rename, then an asset rename that goes through the SceneAPI, to the base class's Do, with
 * the flag set to true in both calls.
 */
using EntitiesUserFunctions.Interfaces;
using EntitiesUserFunctions.Commands;
using JalvorixTeams.models.assets;
using Entities;

namespace StudioRuntimes {
    public class RenameEntityStudioCommand : EntitiesUserFunctions.Interfaces.BundleCommands {
        private readonly FileAPI.Scene.SceneAPI _sceneApi;
        private readonly Entity _entity;
        private readonly string _name;
        private readonly RmpAsset _rmpAsset;

        public RenameEntityStudioCommand(FileAPI.Scene.SceneAPI sceneApi, Entity entity, string name, RmpAsset rmpAsset) {
            _entity = entity;
            _name = name;
            _rmpAsset = rmpAsset;
            _sceneApi = sceneApi;
        }

        protected override void Do() {
            Do(new RenameEntityCommand(_entity, _name), true);
            Do(new StudioUserFunctions.RenameRmpAssetCommand(_sceneApi, _rmpAsset, _name), true);
        }
    }
}
