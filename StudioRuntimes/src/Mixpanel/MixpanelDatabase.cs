/*
 * Persists analytics events in a SQLite table and hands them out in batches through an in-memory
 * queue of row ids. StoreNewEvent inserts an event as PENDING and queues its id, and
 * GetFirstEventsFromQueue dequeues ids and loads their stored JSON. RemoveEvents then either
 * deletes those rows or marks them FAILED with a fresh timestamp, and RefreshQueueFromDatabase
 * refills the queue from the oldest rows. CreateDatabaseIfNotExists has to run first, since every
 * other query assumes the table exists. Each operation opens its own connection and transaction,
 * and the id queue is the only state shared between calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Entities.Helper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using JalvorixTeams.models.inputs;

namespace StudioRuntimes.Mixpanel
{
    public class MixpanelDatabase
    {
        private string databasePath;
        private string databaseName;
        private readonly string _connectionString;
        /// <summary>
        /// Cap for ids added by AddEventToQueue and the default row limit for
        /// RefreshQueueFromDatabase.
        /// </summary>
        private const short MAXIMUM_QUEUE_SIZE = 200;

        /// <summary>
        /// Holds only row ids, in FIFO order; event data is read from the database when ids are
        /// dequeued. Being concurrent, it can be filled and drained from different threads.
        /// </summary>
        private readonly ConcurrentQueue<long> currentEventQueueIds;

        public MixpanelDatabase(string databasePath, string databaseName = "MixpanelEvents.db3", bool useConnectionPooling = true)
        {
            this.databasePath = databasePath;
            this.databaseName = databaseName;

            _connectionString = $"Data Source={Path.Combine(this.databasePath, this.databaseName)}";

            // Appends the keyword that turns off Microsoft.Data.Sqlite connection pooling.
            if (!useConnectionPooling)
            {
                _connectionString += ";Pooling=false";
            }

            currentEventQueueIds = new ConcurrentQueue<long>();
        }

        public async Task CreateDatabaseIfNotExists()
        {
            await using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                await using (SqliteTransaction tx = dbConnection.BeginTransaction())
                {
                    await using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.Transaction = tx;

                        // Status holds PENDING or FAILED as text and Timestamp holds Unix
                        // milliseconds. AUTOINCREMENT keeps ids of deleted rows from being reused.
                        dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [MixPanelEvents] (
                            [Id]		    INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                            [Data]		    TEXT,
                            [Status]		TEXT,
                            [Timestamp]	    INTEGER);";
                        await dbCommand.ExecuteNonQueryAsync();

                        tx.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// The row is committed before its id is queued, so a dequeued id refers to a row that
        /// exists unless it has since been removed.
        /// </summary>
        public async Task StoreNewEvent(RmpMixpanelInput input)
        {
            long newEventId = await SaveNewEventToDatabase(input);
            
            AddEventToQueue(newEventId);
        }

        /// <summary>
        /// Deletes the rows when alsoRemoveFromDatabase is true; otherwise keeps them and marks
        /// them FAILED.
        /// </summary>
        public async Task RemoveEvents(List<RmpMixPanelInputWithUID> input, bool alsoRemoveFromDatabase)
        {
            if (alsoRemoveFromDatabase)
            {
                await RemoveEventsFromDatabase(input);
                return;
            }

            await UpdateEventsToDatabase(input);
        }

        /// <summary>
        /// Counts rows in the table, unlike QueueHasEventsStored, which checks only the in-memory
        /// queue. Rows left out of the queue by its cap still count here.
        /// </summary>
        public async Task<bool> DatabaseHasEventsStored()
        {
            return (await DatabaseNumberOfEntries()) != 0;
        }

        public async Task<long> DatabaseNumberOfEntries()
        {
            long totalEntries = 0;

            await using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                await using (SqliteTransaction tx = dbConnection.BeginTransaction())
                {
                    await using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.Transaction = tx;
                        dbCommand.CommandText = @"SELECT COUNT(*) FROM [MixPanelEvents]";
                        // SQLite returns COUNT(*) as a 64-bit integer, so the cast to long
                        // matches.
                        totalEntries = (long)await dbCommand.ExecuteScalarAsync();

                        tx.Commit();

                        return totalEntries;
                    }
                }
            }
        }

        private async Task<long> SaveNewEventToDatabase(RmpMixpanelInput input)
        {
            await using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                await using (SqliteTransaction tx = dbConnection.BeginTransaction())
                {
                    await using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.Transaction = tx;

                        // last_insert_rowid runs in the same command and connection, so
                        // ExecuteScalarAsync returns the id just assigned to this insert.
                        dbCommand.CommandText = @"INSERT INTO [MixPanelEvents] ([Data], [Status], [Timestamp])
                                                       VALUES (@data, @status, @timestamp); SELECT last_insert_rowid();";

                        // The whole input is stored as Newtonsoft JSON so
                        // GetEventsWithIdsFromDatabase can deserialize it back into an
                        // RmpMixpanelInput.
                        dbCommand.Parameters.AddWithValue("@data", JsonConvert.SerializeObject(input));
                        dbCommand.Parameters.AddWithValue("@status", "PENDING");
                        dbCommand.Parameters.AddWithValue("@timestamp", TimeHelper.NowInUnixMilliseconds());
                        long newId = (long)await dbCommand.ExecuteScalarAsync();
                        tx.Commit();

                        return newId;
                    }
                }
            }
        }
        
        /// <summary>
        /// Keeps the rows and sets each one to FAILED with the current time. This moves them behind
        /// newer events in the Timestamp order that RefreshQueueFromDatabase reads.
        /// </summary>
        private async Task UpdateEventsToDatabase(List<RmpMixPanelInputWithUID> input)
        {
            await using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                await using (SqliteTransaction tx = dbConnection.BeginTransaction())
                {
                    await using (SqliteCommand dbCommand = dbConnection.CreateCommand()) 
                    {
                        dbCommand.Transaction = tx;

                        dbCommand.CommandText = @"UPDATE [MixPanelEvents] SET [Status] = @status, [Timestamp] = @timestamp WHERE [Id] = @id";

                        // One parameterized command is reused for every event, and all updates
                        // share one transaction, so none are kept if any fails before Commit.
                        dbCommand.Parameters.Add("@status", SqliteType.Text);
                        dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
                        dbCommand.Parameters.Add("@id", SqliteType.Integer);

                        foreach (RmpMixPanelInputWithUID inp in input)
                        {
                            dbCommand.Parameters["@id"].Value = inp.Id;
                            dbCommand.Parameters["@timestamp"].Value = TimeHelper.NowInUnixMilliseconds();
                            dbCommand.Parameters["@status"].Value = "FAILED";
                            await dbCommand.ExecuteNonQueryAsync();
                        }

                        tx.Commit();
                    }
                }
            }
        }

        private async Task RemoveEventsFromDatabase(List<RmpMixPanelInputWithUID> input)
        {
            await using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                await using (SqliteTransaction tx = dbConnection.BeginTransaction())
                {
                    await using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.Transaction = tx;

                        dbCommand.CommandText = @"DELETE FROM [MixPanelEvents] WHERE [Id] = @id";

                        dbCommand.Parameters.Add("@id", SqliteType.Integer);

                        // Prepared once and reused with a new @id per event inside one
                        // transaction.
                        dbCommand.Prepare();

                        foreach (RmpMixPanelInputWithUID inp in input) 
                        {
                            dbCommand.Parameters["@id"].Value = inp.Id;
                            await dbCommand.ExecuteNonQueryAsync();
                        }

                        tx.Commit();
                    }
                }
            }
        }

        private async Task<List<RmpMixPanelInputWithUID>> GetEventsWithIdsFromDatabase(List<long> ids)
        {
            List<RmpMixPanelInputWithUID> results = new List<RmpMixPanelInputWithUID>();

            await using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                await using (SqliteTransaction tx = dbConnection.BeginTransaction())
                {
                    await using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.Transaction = tx;

                        // Builds one placeholder per id and binds the values as parameters. For
                        // ids [7, 9] the text is "@p0,@p1" once the trailing comma is removed, so
                        // the query reads IN (@p0,@p1).
                        string valuesText = "";

                        for (int i = 0; i < ids.Count; i++)
                        {
                            valuesText += $"@p{i},";
                            dbCommand.Parameters.AddWithValue($"@p{i}", ids[i]);
                        }

                        if (valuesText.Length > 1)
                        {
                            valuesText = valuesText.Remove(valuesText.Length - 1, 1);
                        }

                        dbCommand.CommandText = $"SELECT [Id], [Data] FROM [MixPanelEvents] WHERE [Id] IN ({valuesText})";

                        await using (SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync())
                        {
                            // Ids with no matching row produce no entry, so the result can be
                            // shorter than the id list.
                            while (await dbReader.ReadAsync())
                            {
                                long id = dbReader.GetInt64(0);
                                string data = dbReader.GetString(1);

                                RmpMixPanelInputWithUID input = new RmpMixPanelInputWithUID(id, JsonConvert.DeserializeObject<RmpMixpanelInput>(data));

                                results.Add(input);
                            }

                            return results;
                        }
                    }
                }
            }
        }
    
        public async Task<List<RmpMixPanelInputWithUID>> GetFirstEventsFromQueue(int maxItemsToReturn)
        {
            // Takes at most maxItemsToReturn ids in FIFO order. With 5 ids queued and a maximum of
            // 3, the first 3 are taken and 2 remain for the next call.
            List<long> eventIds = new List<long>(Math.Min(maxItemsToReturn, currentEventQueueIds.Count));
            
            // Emptiness is checked on every pass, so a TryDequeue lost to another thread either
            // loops again or ends once the queue is empty.
            while (QueueHasEventsStored() && eventIds.Count < maxItemsToReturn)
            {
                if (currentEventQueueIds.TryDequeue(out long dequeuedId))
                {
                    eventIds.Add(dequeuedId);
                }
            }

            return await GetEventsWithIdsFromDatabase(eventIds);
        }

        /// <summary>
        /// Selects the oldest rows by Timestamp, whatever their Status, and enqueues their ids
        /// directly, so the cap in AddEventToQueue does not apply. Ids already in the queue stay
        /// there alongside the new ones.
        /// </summary>
        public async Task RefreshQueueFromDatabase(short limit = MAXIMUM_QUEUE_SIZE, CancellationToken cancellationToken = default(CancellationToken))
        {
            await using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync(cancellationToken);

                await using (SqliteTransaction tx = dbConnection.BeginTransaction())
                {
                    await using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.Transaction = tx;
                        // limit is a short, so interpolating it into the SQL text can only produce
                        // a number.
                        dbCommand.CommandText = $"SELECT [Id] FROM [MixPanelEvents] ORDER BY [Timestamp] LIMIT {limit}";

                        await using (SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync(cancellationToken))
                        {
                            tx.Commit();

                            while (await dbReader.ReadAsync(cancellationToken))
                            {
                                currentEventQueueIds.Enqueue(dbReader.GetInt64(0));
                            }
                        }
                    }
                }
            }
        }

        public bool QueueHasEventsStored()
        {
            return !currentEventQueueIds.IsEmpty;
        }

        private void AddEventToQueue(long id)
        {
            // Once 200 ids are queued, a new id is left out of the queue. Its row stays in the
            // database for RefreshQueueFromDatabase to pick up.
            if (currentEventQueueIds.Count < MAXIMUM_QUEUE_SIZE)
            {
                currentEventQueueIds.Enqueue(id);
            }
        }
    }
  }
