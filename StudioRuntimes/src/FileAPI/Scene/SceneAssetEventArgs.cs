/*
 * Carries one scene element together with one asset, both set once in the constructor and exposed
 * read-only.
 */
using Entities;
using JalvorixTeams.models.assets;

namespace StudioRuntimes.FileAPI.Scene
{
    public class SceneAssetEventArgs
    {
        public SceneElement sceneElement { get; }
        public RmpAsset asset { get; }

        public SceneAssetEventArgs(SceneElement sceneElement, RmpAsset asset)
        {
            this.sceneElement = sceneElement;
            this.asset = asset;
        }
    }
}
