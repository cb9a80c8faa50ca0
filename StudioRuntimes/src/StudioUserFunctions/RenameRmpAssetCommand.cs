/*
 * Renames an asset and pushes the change through the scene API. Do writes the new name and Undo
 * writes the old one. Each stamps last_modified with the current Unix time and starts
 * UpdateRmpAsset without awaiting its result, then returns false.
 */
using StudioRuntimes.FileAPI.Scene;
using EntitiesUserFunctions;
using JalvorixTeams.models.assets;
using StudioRuntimes.Syncing;
using Entities.Helper;

namespace StudioRuntimes.StudioUserFunctions
{
    public class RenameRmpAssetCommand : ICommand
    {
        private readonly SceneAPI _sceneApi;
        private readonly RmpAsset _rmpAsset;
        private readonly string _name;
        private readonly string _oldName;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }
        
        public RenameRmpAssetCommand(SceneAPI sceneApi, RmpAsset rmpAsset, string name)
        {
            _sceneApi = sceneApi;
            _rmpAsset = rmpAsset;
            _name = name;
            // Captured at construction rather than in Do, so Undo restores the name the asset had
            // when the command was built, even after repeated Redo.
            _oldName = rmpAsset.name;
        }

        public bool Do()
        {
            _rmpAsset.name = _name;
            _rmpAsset.last_modified = TimestampHelper.GetUnixNow();
            
            TaskHelper.FireAndForgetExecute(_sceneApi.UpdateRmpAsset(_rmpAsset, true), null, null);
            
            return false;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _rmpAsset.name = _oldName;
            _rmpAsset.last_modified = TimestampHelper.GetUnixNow();
            
            TaskHelper.FireAndForgetExecute(_sceneApi.UpdateRmpAsset(_rmpAsset, true), null, null);

            return false;
        }
    }
}
