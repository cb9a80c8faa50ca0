/*
 * Holds a serializable material description: colors, scalar factors, shading-model flags and a map
 * from texture kind to texture. It is stored with MessagePack under the given string keys and
 * exposed for editing through the Exposed attributes. It also looks up texture paths and maps
 * texture kinds to URP shader property names, logging a warning for kinds it doesn't map.
 */
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System.Collections.Generic;
using EntityTypes.Color;
using Serilog;
using EntityTypes.Texture;
using Entities.Abstractions.Helper;

namespace Entities.Components.Material
{
    /// <summary>
    /// Members are serialized under their explicit Key strings; IgnoreMember members, such as the
    /// logger, are left out.
    /// </summary>
    [MessagePackObject(false)]
    public class MaterialComponent : EntityComponent, IMaterialComponent, IDeserializerHandler
    {
        [IgnoreMember]
        private readonly ILogger _logger;

        [IgnoreMember]
        public override string FriendlyName => "Material";

        [Key("name")]
        [ExposedProperty("Name")]
        public string name { get; set; }

        [Key("ambientColor")]
        [ExposedProperty("Ambient")]
        public Color ambientColor { get; set; }

        [Key("diffuseColor")]
        [ExposedProperty("Diffuse")]
        public Color diffuseColor { get; set; }

        [Key("specularColor")]
        [ExposedProperty("Specular")]
        public Color specularColor { get; set; }

        [Key("emissiveColor")]
        [ExposedProperty("Emissive")]
        public Color emissiveColor { get; set; }

        [Key("reflection")]
        [ExposedProperty("Reflection")]
        public float[] reflection { get; set; }

        /// <summary>
        /// The transparency, specular and reflection factors are exposed with 0 to 1 bounds.
        /// </summary>
        [Key("transparencyFactor")]
        [ExposedPropertyFloat("Transparency", true, 0, 1)]
        public float transparencyFactor { get; set; }

        [Key("shininess")]
        [ExposedProperty("Shininess")]
        public float shininess { get; set; }

        [Key("specularFactor")]
        [ExposedPropertyFloat("Specular Factor", true, 0, 1)]
        public float specularFactor { get; set; }

        [Key("reflectionFactor")]
        [ExposedPropertyFloat("Reflection Factor", true, 0, 1)]
        public float reflectionFactor { get; set; }

        /// <summary>
        /// This one isn't exposed for editing and defaults to true for new instances.
        /// </summary>
        [Key("hasChangeableColors")]
        public bool hasChangeableColors { get; set; } = true;

        [Key("isLambert")]
        [ExposedProperty("Is Lambert")]
        public bool isLambert { get; set; }

        [Key("isPhong")]
        [ExposedProperty("Is Phong")]
        public bool isPhong { get; set; }

        /// <summary>
        /// Serialized under the key textureObjects even though the property is named textures.
        /// </summary>
        [Key("textureObjects")]
        public Dictionary<TextureType, EntityTypes.Texture.Texture> textures { get; set; }

        public MaterialComponent() : base()
        {
            // The map starts empty here, but the public setter can later replace it with null,
            // which TextureTypeToTexturePath checks for.
            textures = new Dictionary<TextureType, EntityTypes.Texture.Texture>();
            _logger = Logger.GetLogger<MaterialComponent>();
        }

        /// <summary>
        /// Returns an empty string for a null map or a missing kind, otherwise that texture's
        /// pathToFile.
        /// </summary>
        public string TextureTypeToTexturePath(TextureType type)
        {
            if (textures == null) return "";
            if (textures.ContainsKey(type))
                return textures[type].pathToFile;
            return "";
        }

        /// <summary>
        /// Unlike the path lookup, this indexes the dictionary directly, so a missing kind throws
        /// KeyNotFoundException.
        /// </summary>
        public EntityTypes.Texture.Texture GetTextureOfType(TextureType type)
        {
            return textures[type];
        }

        /// <summary>
        /// Only albedo, emissive, normal and metallic have a URP property name; for any other kind
        /// this logs a warning and returns an empty string.
        /// </summary>
        public string TextureTypeToUrpRenderProperty(TextureType type)
        {
            switch (type)
            {
                case TextureType.Albedo:
                    return "_BaseMap";
                case TextureType.Emissive:
                    return "_EmissionMap";
                case TextureType.NormalCamera:
                    return "_BumpMap";
                case TextureType.Metallic:
                    return "_SpecGlossMap";
                default:
                    _logger.Warning("Texture of type: " + type + " is not supported");
                    return "";
            }
        }

        /// <summary>
        /// Both flags are stored exactly as given, so both true or both false are accepted.
        /// </summary>
        public void SetShadingModel(bool lambert, bool phong)
        {
            isLambert = lambert;
            isPhong = phong;
        }

        public void OnDeserialize()
        {
            _ = entity;
        }
    }
}
