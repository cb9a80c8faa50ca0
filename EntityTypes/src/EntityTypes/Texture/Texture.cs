/*
 * An immutable-looking texture reference serialized by MessagePack under explicit string keys. It
 * holds a type, an optional file path, asset and texture IDs, and an optional MD5 string, which
 * the constructors and the Set methods fill. The short constructor sets both IDs and md5 to empty.
 */
#nullable enable
using MessagePack;
using Newtonsoft.Json;

namespace EntityTypes.Texture
{
    [MessagePackObject()]
    public struct Texture
    {
        [Key("type")]
        public TextureType type { get; private set; }

        [Key("pathToFile")]
        public string? pathToFile { get; private set; }

        [Key("assetId")]
        public string assetId { get; private set; }
    
        [Key("textureId")]
        public string textureId { get; private set; }

        [Key("md5")]
        public string? md5 { get; private set; }

        public Texture(string? pathToFile, TextureType type)
        {
            assetId = "";
            textureId = "";
            this.pathToFile = pathToFile;
            this.type = type;
            this.md5 = "";
        }

        public Texture(string? pathToFile, TextureType type, string assetId, string textureId, string? md5)
        {
            this.assetId = assetId;
            this.textureId = textureId;
            this.pathToFile = pathToFile;
            this.type = type;
            this.md5 = md5;
        }

        /// <summary>
        /// Texture is a struct, so these setters change only the variable they are called on;
        /// calling one on a copy returned from a property or collection leaves the stored value
        /// unchanged.
        /// </summary>
        public void SetAssetId(string assetId)
        {
            this.assetId = assetId;
        }

        public void SetTextureId(string textureId)
        {
            this.textureId = textureId;
        }

        public void SetMd5(string? md5)
        {
            this.md5 = md5;
        }
    }
}
