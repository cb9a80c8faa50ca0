/*
 * Keeps the scene's assets, textures and asset groups in lists that callers fill directly, and
 * offers read-only views and lookups over them.
 */
using System.Collections.Generic;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;

using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Scene
{
    public class SceneData
    {
        public List<RmpAsset> sceneAssets { get; } = new();
        public List<RmpTexture> sceneTextures { get; } = new();
        public List<RmpAssetGroup> sceneAssetGroups { get; } = new();

        public IReadOnlyList<RmpAsset> GetAllSceneAssets()
        {
            return sceneAssets.AsReadOnly();
        }

        public IReadOnlyList<RmpAssetGroup> GetAllSceneAssetGroups()
        {
            return sceneAssetGroups.AsReadOnly();
        }

        public IReadOnlyList<RmpTexture> GetAllSceneTextureAssets()
        {
            return sceneTextures.AsReadOnly();
        }

        public IReadOnlyList<RmpAsset> GetNonDeletedSceneAssets()
        {
            // FindAll copies the matching assets into a new list, so this view stays fixed when
            // sceneAssets changes later, unlike the AsReadOnly wrappers above, which reflect the
            // live lists.
            return sceneAssets.FindAll(x => !x.is_deleted).AsReadOnly();
        }

        public RmpAsset GetSceneAsset(AssetId assetId)
        {
            // Returns the first asset whose asset_id equals assetId by ==, or null when none
            // matches.
            return sceneAssets.Find(x => x.asset_id == assetId);
        }
    }
}
