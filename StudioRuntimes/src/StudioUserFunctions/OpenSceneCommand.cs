/*
 * Command that carries a scene id. The id is the only element of a single array that both doValues
 * and undoValues reference, and Do, Redo and Undo each return false.
 */
using EntitiesUserFunctions;

namespace StudioRuntimes.StudioUserFunctions
{
    public class OpenSceneCommand : ICommand
    {
        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        private readonly string _sceneIdToOpen;

        public OpenSceneCommand(string sceneId)
        {
            _sceneIdToOpen = sceneId;
            
            doValues = undoValues = new object[] { _sceneIdToOpen };
        }

        public bool Do()
        {
            return false;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            return false;
        }
    }
}
