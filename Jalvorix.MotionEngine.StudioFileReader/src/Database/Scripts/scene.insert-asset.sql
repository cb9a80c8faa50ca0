-- One row of RmpAssets from the raw export's assets.json. The asset was last modified locally when
-- it was last modified, so [localLastModified] takes :LastModified. The folder id is bound as a
-- Guid, which the provider writes in upper case; asset ids are stored in lower case, so it is
-- lowered to match them.
INSERT INTO [RmpAssets] (
  [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId],
  [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation],
  [LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified],
  [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size],
  [asset_type], [asset_subtype], [take_metadata], [clip_subtype],
  [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified])
VALUES (
  :Timestamp, :TeamId, :ProjectId, :SceneId, :AssetId,
  :Name, :CreatedBy, :LastModified, :IsDeleted, :CreatedAt, :Operation,
  :LocalSyncTimestamp, :asset_reference, :scene_asset_reference, :file_last_modified,
  :thumb_size_jpg, :thumb_size_png, :thumb_size_entities, :fbx_size,
  :asset_type, :asset_subtype, :take_metadata, :clip_subtype,
  lower(:folder_id), :folder_path, :temp_id, :server_sync_ts, :LastModified);
