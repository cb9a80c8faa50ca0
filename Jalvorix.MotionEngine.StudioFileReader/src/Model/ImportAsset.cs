/*
 * Holds one asset record read from the exported assets.json list and passed on to the scene
 * database insert. System.Text.Json fills each init-only property from the camelCase key named in
 * its attribute. A key missing from the JSON leaves its property at the default value, such as
 * Guid.Empty for the identifiers or the zero DateTimeOffset for the timestamps. Nullable
 * properties such as IsDeleted, FolderId and TempId keep an absent or null value apart from a real
 * one.
 */
using System.Text.Json.Serialization;

namespace Jalvorix.MotionEngine.StudioFileReader.Model;

/// <summary>
/// Record for Javascript interop.
/// It describes a so-called "asset", i.e. something like a character, reference video, empty, (etc?) in a Studio environment.
/// </summary>
public class ImportAsset
{
    /// <summary>
    /// Guid properties need a JSON string in a standard Guid format; any other string makes
    /// deserialization of the whole file throw.
    /// </summary>
    [JsonPropertyName("teamId")]
    public Guid TeamId { get; init; }
    
    [JsonPropertyName("projectId")]
    public Guid ProjectId { get; init; }
    
    [JsonPropertyName("sceneId")]
    public Guid SceneId { get; init; }
    
    [JsonPropertyName("assetId")]
    public Guid AssetId { get; init; }
    
    [JsonPropertyName("name")]
    public string? Name { get; init; }
    
    [JsonPropertyName("createdBy")]
    public Guid CreatedBy { get; init; }
    
    [JsonPropertyName("lastModified")]
    public DateTimeOffset LastModified { get; init; }
    
    [JsonPropertyName("isDeleted")]
    public bool? IsDeleted { get; init; }
    
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; }
    
    [JsonPropertyName("operation")]
    public string Operation { get; init; }
    
    [JsonPropertyName("assetReference")]
    public string AssetReference { get; init; }
    
    [JsonPropertyName("sceneAssetReference")]
    public string SceneAssetReference { get; init; }
    
    [JsonPropertyName("fileLastModified")]
    public DateTimeOffset FileLastModified { get; init; }
    
    [JsonPropertyName("thumbSizeJpg")]
    public int ThumbSizeJpg { get; init; }
    
    [JsonPropertyName("thumbSizePng")]
    public int ThumbSizePng { get; init; }
    
    [JsonPropertyName("thumbSizeEntities")]
    public int ThumbSizeEntities { get; init; }
    
    [JsonPropertyName("fbxSize")]
    public int FbxSize { get; init; }
    
    [JsonPropertyName("assetType")]
    public string AssetType { get; init; }
    
    [JsonPropertyName("assetSubtype")]
    public string AssetSubtype { get; init; }
    
    /// <summary>
    /// Declared as object, so System.Text.Json keeps this value as an untyped JsonElement instead
    /// of mapping it to a type.
    /// </summary>
    [JsonPropertyName("takeMetadata")]
    public object? TakeMetadata { get; init; }
    
    /// <summary>
    /// The JSON key is spelled 'clipSubType' with a capital T while the property is ClipSubtype; if
    /// the key and the JSON ever differ, the property just stays null.
    /// </summary>
    [JsonPropertyName("clipSubType")]
    public string? ClipSubtype { get; init; }
    
    [JsonPropertyName("folderId")]
    public Guid? FolderId { get; init; }
    
    [JsonPropertyName("folderPath")]
    public string? FolderPath { get; init; }
    
    [JsonPropertyName("tempId")]
    public string? TempId { get; init; }
    
    [JsonPropertyName("serverSyncTs")]
    public DateTimeOffset ServerSyncTs { get; init; }
}
