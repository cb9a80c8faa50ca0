namespace EntityTypes.Texture
{
    /// <summary>
    /// An enum that distinguishes various texture types in the Animate system<br/>
    /// This enum corresponds to the TextureType enum in C# Engine
    /// </summary>
    public enum TextureType
    {
        /// <summary>
        /// Albedo is 0 and the default; Unknown is last, matching the engine enum ordering.
        /// </summary>
        Albedo,
        Normal,
        Specular,
        Emissive,
        Unknown,

        // Other names callers use for the values above.
        Diffuse = Albedo,
        DIFFUSE = Albedo,
        NORMAL = Normal,
        NormalCamera = Normal,
        SPECULAR = Specular,
        Metallic = Specular,
        EMISSIVE = Emissive,
    }
}
