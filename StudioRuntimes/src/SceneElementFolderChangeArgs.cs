/*
 * Carries one scene element's folder change to its handlers: the element, the folder it came from,
 * the folder it goes to and the kind of operation. All four values are set in the constructor and
 * have private setters.
 */
using Entities;
using EntitiesExporters.Helper;
using JalvorixTeams.models.assets;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.Utilities;

namespace StudioRuntimes {
    public class SceneElementFolderChangeArgs {
        public ISceneElement element { get; private set; }
        public StudioFolder source { get; private set; }
        public StudioFolder destination { get; private set; }
        public StudioSceneFolderOperation operation { get; private set; }

        public SceneElementFolderChangeArgs(ISceneElement element, StudioFolder source, StudioFolder destination, StudioSceneFolderOperation operation) {
            this.element = element;
            this.source = source;
            this.destination = destination;
            this.operation = operation;
        }
    }
}
