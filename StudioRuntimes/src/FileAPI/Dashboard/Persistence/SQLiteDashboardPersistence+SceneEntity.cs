/*
 * Maps rows of the Scenes table to scene objects and back. SceneEntity adds the row's Id and a
 * concurrency Timestamp to RmpScene, and also carries the optional source team, project and scene
 * ids. FromRmpScene wraps a scene after an insert returns its row id, and CreateFromDataReader
 * rebuilds one from a reader on a row shaped like SELECT_COMMAND_TEXT. The persistence methods
 * that change or remove a scene accept only a SceneEntity, because they pass Id and Timestamp back
 * in their WHERE clauses.
 */
using Microsoft.Data.Sqlite;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Dashboard.Persistence;

partial class SQLiteDashboardPersistence
{
    public sealed class SceneEntity : RmpScene
    {
        /// <summary>
        /// Reads columns by position in the order of SELECT_COMMAND_TEXT: 0 Id, 1 Timestamp, 2 to 4
        /// team, project and scene ids, 5 to 7 the source ids, 8 name, then created_at, created_by,
        /// is_deleted, operation and the three time columns. Adding or moving a column means
        /// changing both the query and these offsets.
        /// </summary>
        public static SceneEntity CreateFromDataReader(SqliteDataReader dbReader)
        {
            var offset = 0;
            var entity = new SceneEntity(dbReader.GetInt64(offset++), dbReader.GetInt64(offset++))
            {
                team_id = TeamId.FromString(dbReader.GetString(offset++)),
                project_id = ProjectId.FromString(dbReader.GetString(offset++)),
                scene_id = SceneId.FromString(dbReader.GetString(offset++)),
                source_team_id = GetSafeString(dbReader, offset++) is { } sourceTeamId ? TeamId.FromString(sourceTeamId) : null,
                source_project_id = GetSafeString(dbReader, offset++) is { } sourceProjectId ? ProjectId.FromString(sourceProjectId) : null,
                source_scene_id = GetSafeString(dbReader, offset++) is { } sourceSceneId ? SceneId.FromString(sourceSceneId) : null,
                name = dbReader.GetString(offset++),
                created_at = dbReader.GetInt64(offset++),
                created_by = UserId.FromString(dbReader.GetString(offset++))
            };
            // is_deleted is set through SetDeleted once the object exists.
            entity.SetDeleted(dbReader.GetBoolean(offset++));
            entity.operation = GetSafeString(dbReader, offset++);
            entity.thumbnail_last_modified = dbReader.GetInt64(offset++);
            entity.last_modified = dbReader.GetInt64(offset++);
            entity.localSyncTimestamp = dbReader.GetInt64(offset++);
            return entity;
        }


        /// <summary>
        /// Row key from the AUTOINCREMENT column, fixed for the entity's lifetime.
        /// </summary>
        public long Id { get; }
        /// <summary>
        /// Ticks value matching the row's Timestamp column; the persistence class replaces it only
        /// after a committed write.
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// The UNIQUE triple means one row per team, project and scene. A second insert with the
        /// same three ids fails the constraint.
        /// </summary>
        public const string CREATE_TABLE_COMMAND_TEXT = @"CREATE TABLE IF NOT EXISTS [Scenes] (
                  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                  [Timestamp] INTEGER NOT NULL,
                  [TeamId] TEXT NOT NULL,
                  [ProjectId] TEXT NOT NULL,
                  [SceneId] TEXT NOT NULL,
                  [SourceTeamId] TEXT,
                  [SourceProjectId] TEXT,
                  [SourceSceneId] TEXT,
                  [name] TEXT NOT NULL,
                  [created_at] INTEGER NOT NULL,
                  [created_by] TEXT NOT NULL,
                  [is_deleted] BOOLEAN NOT NULL,
                  [operation] TEXT,
                  [thumbnail_last_modified] INTEGER,
                  [last_modified] INTEGER,
                  [localSyncTimestamp] INTEGER,
                  UNIQUE([TeamId], [ProjectId], [SceneId]));";

        /// <summary>
        /// Copies every scene field, including the optional source ids, onto a new entity that has
        /// the given id and timestamp.
        /// </summary>
        public static SceneEntity FromRmpScene(long id, long timestamp, RmpScene rmpScene)
        {
            return new SceneEntity(id, timestamp)
            {
                team_id = rmpScene.team_id,
                project_id = rmpScene.project_id,
                scene_id = rmpScene.scene_id,
                source_team_id = rmpScene.source_team_id,
                source_project_id = rmpScene.source_project_id,
                source_scene_id = rmpScene.source_scene_id,
                name = rmpScene.name,
                created_at = rmpScene.created_at,
                created_by = rmpScene.created_by,
                is_deleted = rmpScene.is_deleted,
                operation = rmpScene.operation,
                thumbnail_last_modified = rmpScene.thumbnail_last_modified,
                last_modified = rmpScene.last_modified,
                localSyncTimestamp = rmpScene.localSyncTimestamp
            };
        }

        public SceneEntity(long id, long timestamp)
        {
            Id = id;
            Timestamp = timestamp;
        }

        public const string SELECT_COMMAND_TEXT = @"SELECT [Id], [Timestamp],
                  [TeamId], [ProjectId], [SceneId], [SourceTeamId], [SourceProjectId], [SourceSceneId],
                  [name], [created_at], [created_by], [is_deleted], [operation],
                  [thumbnail_last_modified], [last_modified], [localSyncTimestamp]
                  FROM [Scenes]";
    }
}
