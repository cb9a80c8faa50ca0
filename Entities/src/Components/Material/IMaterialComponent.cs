using Entities.Abstractions;
using Entities.Animation.PropertyAnimatable;
using Entities.Components.Animation;
using Entities.ExposedDetails;
using Entities.Reflection;
using EntityTypes.Color;
using EntityTypes.Texture;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Entities.Components.Material
{
    public interface IMaterialComponent
    {
        /// <summary>
        /// Mixed purpose dictionary, responsible to keep textures to create a look.
        /// This one also keeps what type of map or channel the textures in the dictionary corresponds to.
        /// Naming is: Key = texture type, Value = path to texture.
        /// This can be something like e.g. "texMap" is what I use for version 0.4. Later on, texMap will be deprecated but can still be supported.
        /// Value can also be empty, indicating that a texture was selected, but then later removed from materialpath.
        /// </summary>
        Dictionary<TextureType, EntityTypes.Texture.Texture> textures { get; set; }
        
        /// <summary>
        /// A public helper function for converting the texturetype into an expected path in the material component.
        /// </summary>
        string TextureTypeToTexturePath(TextureType type);

        /// <summary>
        /// A public helper function for converting the texturetype into the expected render property for the
        /// URP render pipeline. This is used on the Unity side to create materials from texture paths.
        /// </summary>
        string TextureTypeToUrpRenderProperty(TextureType type);
        
        /// <summary>
        /// This will eventually be replaced by a more advanced color controller component.
        /// </summary>
        bool hasChangeableColors { get; set; }
        
        /// <summary>
        /// The Material name.
        /// </summary>
        string name       { get; set; }
        /// <summary>
        /// Ambient color refers to the amount of light from a 3D computer graphics light source.
        /// This light is assumed to have bounced around in such a way that the directional dependence has been 
        /// lost (this is an approximation to what results from complete radiosity), so the 
        /// ambient color used for a surface is same regardless of the surface normal. (Normalization)
        /// <see href="https://en.wikipedia.org/wiki/Ambient_lighting"/>
        /// </summary>
        Color ambientColor  { get; set; }
        /// <summary>
        /// The Diffuse color refers to the color that appears when a lit surface is viewed. 
        /// The diffuse color of a specific surface can be picked from a swatch, or mixed. Reference colors 
        /// can be found in sites such as CSS Color names.
        /// <see href="https://en.wikipedia.org/wiki/Diffuse_reflection"/>
        /// </summary>
        Color diffuseColor  { get; set; }
        
        /// <summary>
        /// Specular color represents the color of the highlight when the surface is exposed to a bright light. 
        /// This is an important concept to understand if you want to understand how light behaves.
        /// <see href="https://en.wikipedia.org/wiki/Specular_reflection"/>
        /// </summary>
        Color specularColor { get; set; }
        
        /// <summary>
        /// A value that represents the weight of specularColor.
        /// Values must be in the range 0.0f - 1.0f
        /// </summary>
        float specularFactor { get; set; }
        
        /// <summary>
        /// The Emissive color is used, when an object is or has a natural emissive property. 
        /// It is usually used for neons, lamps, and any other materials that naturally produce light. 
        /// This attribute is rarely used, as it can be modified later using render lights.Can be LIGHT or DARK.
        /// </summary>
        Color emissiveColor { get; set; }
        
        /// <summary>
        /// A refection is the opposite of refraction.
        /// A refection is a ray of light that is reflected from a specular object.
        /// <see cref="emissiveColor"/>
        /// </summary>
        float[] reflection { get; set; }
        
        /// <summary>
        /// The relationship between opaque and transparent.
        /// Transparency does not refer to the value of alpha(normal) that some render engines uses, 
        /// but to the amount of diffusion that the material does to light
        /// </summary>
        float transparencyFactor { get; set; }
        /// <summary>
        /// Roughness, dissemination of the light through the phong diffusion, is calculated using phone.
        /// </summary>
        float shininess { get; set; }
        /// <summary>
        /// A value that represents the weight of the reflectionColor.
        /// scale in range [0.0f - 1.0f]
        /// </summary>
        float reflectionFactor { get; set; }
        /// <summary>
        /// The Lambert shading model.
        /// This model describes an ideal diffuse shader.
        /// <see href="https://en.wikipedia.org/wiki/Lambertian_reflectance"/>
        /// </summary>
        bool isLambert { get; set; }
        /// <summary>
        /// This model is used to demonstrate the refraction of light and color,
        /// When a color is mixed with the phong shader, shiny materials such as glass etc.
        /// can be created.
        /// <see href="https://en.wikipedia.org/wiki/Phong_reflection_model"/>
        /// </summary>
        bool isPhong { get; set; }
    }
}
