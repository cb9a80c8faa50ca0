/*
 * Maps rows of the Projects table to project objects and back. ProjectEntity adds the row's Id and
 * a concurrency Timestamp to RmpProject. FromRmpProject wraps a project once an insert has
 * returned its row id, and CreateFromDataReader rebuilds one from a reader positioned on a row
 * shaped like SELECT_COMMAND_TEXT. The persistence methods that update or delete a project accept
 * only a ProjectEntity, because they pass these two values back in their WHERE clauses.
 */
using Microsoft.Data.Sqlite;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Dashboard.Persistence;

partial class SQLiteDashboardPersistence
{
    public sealed class ProjectEntity : RmpProject
    {
        /// <summary>
        /// Row key taken from the AUTOINCREMENT column; it is fixed once the entity is built.
        /// </summary>
        public long Id { get; }
        /// <summary>
        /// Ticks value mirrored from the row's Timestamp column; writes compare or replace it, and
        /// the persistence class sets the new value only after a commit succeeds.
        /// </summary>
        public long Timestamp { get; set; }

        public const string CREATE_TABLE_COMMAND_TEXT = @"CREATE TABLE IF NOT EXISTS [Projects] (
                  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                  [Timestamp] INTEGER NOT NULL,
                  [TeamId] TEXT NOT NULL,
                  [ProjectId] TEXT NOT NULL,
                  [name] TEXT NOT NULL,
                  [created_at] INTEGER NOT NULL,
                  [created_by] TEXT NOT NULL,
                  [is_deleted] BOOLEAN NOT NULL,
                  [operation] TEXT,
                  [thumbnail_last_modified] INTEGER,
                  [last_modified] INTEGER,
                  [localSyncTimestamp] INTEGER,
                  UNIQUE([TeamId], [ProjectId]));";

        /// <summary>
        /// Copies every project field onto a new entity carrying the given id and timestamp; the
        /// source object itself is left as it is.
        /// </summary>
        public static ProjectEntity FromRmpProject(long id, long timestamp, RmpProject rmpProject)
        {
            return new ProjectEntity(id, timestamp)
            {
                team_id = rmpProject.team_id,
                project_id = rmpProject.project_id,
                name = rmpProject.name,
                created_at = rmpProject.created_at,
                created_by = rmpProject.created_by,
                is_deleted = rmpProject.is_deleted,
                operation = rmpProject.operation,
                thumbnail_last_modified = rmpProject.thumbnail_last_modified,
                last_modified = rmpProject.last_modified,
                localSyncTimestamp = rmpProject.localSyncTimestamp
            };
        }

        public ProjectEntity(long id, long timestamp)
        {
            Id = id;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Reads columns strictly by position, so the offsets must follow the column order of
        /// SELECT_COMMAND_TEXT: 0 is Id, 1 is Timestamp, 4 is name, 7 is is_deleted and 11 is
        /// localSyncTimestamp. Reordering either side shifts every later read.
        /// </summary>
        public static ProjectEntity CreateFromDataReader(SqliteDataReader dbReader)
        {
            var offset = 0;
            var entity = new ProjectEntity(dbReader.GetInt64(offset++), dbReader.GetInt64(offset++))
            {
                team_id = TeamId.FromString(dbReader.GetString(offset++)),
                project_id = ProjectId.FromString(dbReader.GetString(offset++)),
                name = dbReader.GetString(offset++),
                created_at = dbReader.GetInt64(offset++),
                created_by = UserId.FromString(dbReader.GetString(offset++))
            };
            // is_deleted is applied through SetDeleted after construction rather than in the
            // initializer.
            entity.SetDeleted(dbReader.GetBoolean(offset++));
            // operation may be NULL in the table; GetSafeString turns that into a null string
            // instead of calling GetString on a NULL.
            entity.operation = GetSafeString(dbReader, offset++);
            entity.thumbnail_last_modified = dbReader.GetInt64(offset++);
            entity.last_modified = dbReader.GetInt64(offset++);
            entity.localSyncTimestamp = dbReader.GetInt64(offset++);
            return entity;
        }

        public const string SELECT_COMMAND_TEXT = @"SELECT [Id], [Timestamp], [TeamId], [ProjectId], [name], [created_at], [created_by], [is_deleted], [operation], [thumbnail_last_modified], [last_modified], [localSyncTimestamp]
                  FROM [Projects]";
    }
}
