/*
 * Holds one asset group, a named list of asset ids, read from asset-groups.json for insertion into
 * the scene database. Unlike ImportAsset, its identifiers stay plain strings, so no Guid format is
 * checked here.
 */
using System.Text.Json.Serialization;

namespace Jalvorix.MotionEngine.StudioFileReader.Model;

/// <summary>
/// This describes an "asset groups", i.e. a collection of assets
/// </summary>
public class ImportAssetGroup
{
    [JsonPropertyName("groupId")]
    public string? GroupId { get; set; }
    
    [JsonPropertyName("projectId")]
    public string? ProjectId { get; set; }
    
    [JsonPropertyName("sceneId")]
    public string? SceneId { get; set; }
    
    [JsonPropertyName("teamId")]
    public string? TeamId { get; set; }
    
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }
    
    [JsonPropertyName("lastModified")]
    public DateTimeOffset? LastModified { get; set; }
    
    [JsonPropertyName("createdBy")]
    public string? CreatedBy { get; set; }
    
    [JsonPropertyName("operation")]
    public string? Operation { get; set; }
    
    /// <summary>
    /// This flag uses the snake_case key is_deleted, unlike the camelCase keys around it.
    /// </summary>
    [JsonPropertyName("is_deleted")]
    public bool? IsDeleted { get; set; }
    
    /// <summary>
    /// Starts as an empty list, so a group whose JSON has no assetIds key still gives an empty
    /// collection.
    /// </summary>
    [JsonPropertyName("assetIds")]
    public List<string> AssetIds { get; set; } = [];
}
