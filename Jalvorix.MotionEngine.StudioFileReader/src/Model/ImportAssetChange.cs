using System.Text.Json.Serialization;

namespace Jalvorix.MotionEngine.StudioFileReader.Model;

/// <summary>
/// This describes an "asset change", i.e. something like a keyframe added to an Effector in Studio.
/// </summary>
public sealed class ImportAssetChange
{
    /// <summary>
    /// Properties are settable because PropertyData is rewritten in place after loading.
    /// </summary>
    [JsonPropertyName("sceneId")]
    public Guid SceneId { get; set; }
    
    [JsonPropertyName("assetId")]
    public Guid AssetId { get; set; }
    
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    
    [JsonPropertyName("clientTimestamp")]
    public DateTimeOffset ClientTimestamp { get; set; }
    
    [JsonPropertyName("serverTimestamp")]
    public DateTimeOffset ServerTimestamp { get; set; }
    
    [JsonPropertyName("propertyPath")]
    public string? PropertyPath { get; set; }
    
    /// <summary>
    /// Holds Base64 text. In the export it carries a 4-byte header in front of the compressed
    /// payload.
    /// </summary>
    [JsonPropertyName("propertyData")]
    public string? PropertyData { get; set; }
    
    [JsonPropertyName("index")]
    public int? Index { get; set; }
}
