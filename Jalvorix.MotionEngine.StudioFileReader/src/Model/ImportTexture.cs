/*
 * Holds one texture record read from textures.json for insertion into the scene database. Every
 * identifier is a plain string and most fields are nullable, so a missing key becomes null. Only
 * CreatedAt falls back to the zero DateTimeOffset.
 */
using System.Text.Json.Serialization;

namespace Jalvorix.MotionEngine.StudioFileReader.Model;

/// <summary>
/// This describes an "textures", i.e. an import image inside studio.
/// </summary>
public class ImportTexture
{
    [JsonPropertyName("assetId")]
    public string? AssetId { get; init; }
    
    [JsonPropertyName("textureId")]
    public string? TextureId { get; init; }
    
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; }
    
    [JsonPropertyName("createdBy")]
    public string? CreatedBy { get; init; }
    
    [JsonPropertyName("fileLastModified")]
    public DateTimeOffset? FileLastModified { get; init; }
    
    [JsonPropertyName("md5")]
    public string? Md5 { get; init; }
    
    /// <summary>
    /// This is an int, so a file size above int.MaxValue in the JSON makes deserialization throw
    /// instead of wrapping around.
    /// </summary>
    [JsonPropertyName("fileSize")]
    public int? FileSize { get; init; }
    
    [JsonPropertyName("sceneId")]
    public string? SceneId { get; init; }
    
    [JsonPropertyName("projectId")]
    public string? ProjectId { get; init; }
    
    [JsonPropertyName("name")]
    public string? Name { get; init; }
    
    [JsonPropertyName("isDeleted")]
    public bool? IsDeleted { get; init; }
    
    [JsonPropertyName("tempId")]
    public string? TempId { get; init; }
    
    [JsonPropertyName("lastModified")]
    public DateTimeOffset? LastModified { get; init; }
}
