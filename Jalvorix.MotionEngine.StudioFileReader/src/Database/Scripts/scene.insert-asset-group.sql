-- One row of RmpAssetGroups from the raw export's asset-groups.json. The team, project and scene
-- ids are bound as Guids, which the provider writes in upper case; they are lowered to match the
-- lower-case ids the scene is read with.
INSERT INTO [RmpAssetGroups] (
  [Timestamp], [TeamId], [ProjectId], [SceneId],
  [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation],
  [LocalSyncTimestamp], [GroupId], [asset_ids], [localLastModified])
VALUES (
  :Timestamp, lower(:TeamId), lower(:ProjectId), lower(:SceneId),
  :Name, :CreatedBy, :LastModified, :IsDeleted, :CreatedAt, :Operation,
  :LocalSyncTimestamp, :GroupId, :asset_ids, :localLastModified);
