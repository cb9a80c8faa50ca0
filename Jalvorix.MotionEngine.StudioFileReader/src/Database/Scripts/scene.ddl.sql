-- Tables of a Studio scene database at VERSION 1.4, as StudioRuntimes' SQLiteScenePersistence
-- creates them and migrates them up to 1.4 (AssetChanges with [Status], the UNIQUE change id and
-- [Index]). SceneDatabase.WriteInfoKeys then stamps VERSION 1.4, so no migration runs on open.
CREATE TABLE IF NOT EXISTS [_Info] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
  [Key] TEXT UNIQUE,
  [Value] TEXT,
  [CreatedUtc] INTEGER,
  [UpdatedUtc] INTEGER);

CREATE TABLE IF NOT EXISTS [_MigrationsHistory] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
  [Type] TEXT,
  [Comments] TEXT,
  [CreatedUtc] INTEGER);

CREATE TABLE IF NOT EXISTS [RmpAssets] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
  [Timestamp] INTEGER,
  [TeamId] TEXT, [ProjectId] TEXT, [SceneId] TEXT, [AssetId] TEXT,
  [Name] TEXT, [CreatedBy] TEXT, [LastModified] INTEGER, [IsDeleted] BOOLEAN, [CreatedAt] INTEGER, [Operation] TEXT,
  [LocalSyncTimestamp] INTEGER,
  [asset_reference] TEXT,
  [scene_asset_reference] TEXT,
  [file_last_modified] INTEGER,
  [thumb_size_jpg] INTEGER,
  [thumb_size_png] INTEGER,
  [thumb_size_entities] INTEGER,
  [fbx_size] INTEGER,
  [asset_type] TEXT,
  [asset_subtype] TEXT,
  [team_tags] TEXT,
  [take_metadata] TEXT,
  [clip_subtype] TEXT,
  [folder_id] TEXT,
  [folder_path] TEXT,
  [temp_id] TEXT,
  [server_sync_ts] INTEGER,
  [localLastModified] INTEGER);

CREATE TABLE IF NOT EXISTS [RmpTextures] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
  [Timestamp] INTEGER,
  [TeamId] TEXT, [ProjectId] TEXT, [SceneId] TEXT, [AssetId] TEXT,
  [Name] TEXT, [CreatedBy] TEXT, [LastModified] INTEGER, [IsDeleted] BOOLEAN, [CreatedAt] INTEGER, [Operation] TEXT,
  [LocalSyncTimestamp] INTEGER,
  [texture_id] TEXT,
  [md5] TEXT,
  [file_last_modified] INTEGER,
  [file_size] INTEGER);

CREATE TABLE IF NOT EXISTS [RmpAssetGroups] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
  [Timestamp] INTEGER,
  [TeamId] TEXT, [ProjectId] TEXT, [SceneId] TEXT, [AssetId] TEXT,
  [Name] TEXT, [CreatedBy] TEXT, [LastModified] INTEGER, [IsDeleted] BOOLEAN, [CreatedAt] INTEGER, [Operation] TEXT,
  [LocalSyncTimestamp] INTEGER,
  [GroupId] TEXT,
  [asset_ids] TEXT,
  [localLastModified] INTEGER);

CREATE TABLE IF NOT EXISTS [AssetChanges] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
  [Timestamp] INTEGER,
  [TeamID] TEXT,
  [ProjectId] TEXT,
  [SceneId] TEXT,
  [AssetId] TEXT,
  [ChangeUId] TEXT,
  [LocalTimestamp] INTEGER,
  [SyncTimestamp] INTEGER,
  [messageId] TEXT,
  [path] TEXT,
  [serializedProperties] TEXT,
  [property_change_base64] TEXT,
  [Status] INTEGER,
  [Index] INTEGER,
  UNIQUE([TeamID], [ProjectId], [SceneId], [AssetId], [ChangeUId]));
