-- One row of AssetChanges from the raw export's asset-changes.json. These changes come from the
-- server, so their [Status] is Done (1000, StudioRuntimes' SyncingStatus.Done).
INSERT INTO [AssetChanges] (
  [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [ChangeUId],
  [LocalTimestamp], [SyncTimestamp], [path], [property_change_base64], [Status], [Index])
VALUES (
  :Timestamp, :TeamId, :ProjectId, :SceneId, :AssetId, :ChangeUId,
  :LocalTimestamp, :SyncTimestamp, :path, :property_change_base64, 1000, :Index);
