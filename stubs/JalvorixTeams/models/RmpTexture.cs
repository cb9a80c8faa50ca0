// Stand-in for the cloud client library's RmpTexture (the library is not in this repository): the
// record of one texture file of a scene asset.
namespace JalvorixTeams.models
{
    public class RmpTexture : RmpSceneAssetBase
    {
        public RmpTexture()
        {
        }

        public RmpTexture(RmpTexture other)
        {
            CopySceneAssetFrom(other);
            texture_id = other.texture_id;
            md5 = other.md5;
            file_size = other.file_size;
            file_last_modified = other.file_last_modified;
        }

        public override string ID => texture_id;

        public string texture_id { get; set; }
        public string md5 { get; set; }
        public long file_size { get; set; }
        public long file_last_modified { get; set; }
    }
}
