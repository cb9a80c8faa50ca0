-- One row of RmpTextures from the raw export's textures.json. As for asset groups, the Guid-bound
-- team, project and scene ids are lowered to match the ids the scene is read with.
INSERT INTO [RmpTextures] (
  [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId],
  [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt],
  [LocalSyncTimestamp], [texture_id], [md5], [file_last_modified], [file_size])
VALUES (
  :Timestamp, lower(:TeamId), lower(:ProjectId), lower(:SceneId), :AssetId,
  :Name, :CreatedBy, :LastModified, :IsDeleted, :CreatedAt,
  :LocalSyncTimestamp, :texture_id, :md5, :file_last_modified, :file_size);
