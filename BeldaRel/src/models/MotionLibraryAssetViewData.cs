using JalvorixTeams.models;

namespace BeldaRel.models
{
    /// <summary>
    /// A motion library asset as the library views, the cart and the downloads hold it.
    /// </summary>
    public class MotionLibraryAssetViewData
    {
        public RmpMotionAsset molibAssetMetaData { get; }

        /// <summary>The display name; empty when the library gives none.</summary>
        public string name => molibAssetMetaData.name;

        public MotionLibraryAssetViewData(RmpMotionAsset molibAssetMetaData)
        {
            this.molibAssetMetaData = molibAssetMetaData;
        }
    }
}
