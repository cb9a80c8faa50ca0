/*
 * Manages one SQLite connection at a time and runs commands against it. OpenAsync must be called
 * before any command runs, and CloseAsync or DisposeAsync releases the connection. After closing,
 * the field is null again, so the same instance can be opened again. The string overload of
 * ExecuteNonQueryAsync builds a command and passes it to the command overload. The command
 * overload attaches the held connection only when the command has none. ExecuteQueryAsync streams
 * mapped rows from the same connection.
 */
using Microsoft.Data.Sqlite;

namespace Jalvorix.MotionEngine.StudioFileReader.Database
{
    public sealed class LocalDatabase : IAsyncDisposable
    {
        private readonly string _connectionString;
        private SqliteConnection? _connection;

        public LocalDatabase(string connectionString)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(connectionString, nameof(connectionString));

            _connectionString = connectionString;
        }

        public async ValueTask OpenAsync(CancellationToken cancellationToken)
        {
            // A second open without closing first throws, rather than replacing the connection
            // that is already held.
            if (_connection is not null)
                throw new InvalidOperationException("Connection is already open");

            _connection = new SqliteConnection(_connectionString);
            await _connection.OpenAsync(cancellationToken);
        }

        public async ValueTask CloseAsync()
        {
            // Interlocked.Exchange reads and clears the field in one step, so a given connection
            // is closed and disposed once. A repeated or concurrent call sees null and does
            // nothing.
            var oldConn = Interlocked.Exchange(ref _connection, null);
            if (oldConn is not null)
            {
                await oldConn.CloseAsync();
                await oldConn.DisposeAsync();
            }
        }

        public async ValueTask DisposeAsync()
        {
            await CloseAsync();
        }

        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="InvalidOperationException">If connection is not open</exception>
        public async Task<int> ExecuteNonQueryAsync(string commandText, CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(commandText, nameof(commandText));

            await using var command = new SqliteCommand(commandText, _connection);
            return await ExecuteNonQueryAsync(command, cancellationToken);

        }

        /// <exception cref="InvalidOperationException">If connection is not open</exception>
        public async Task<int> ExecuteNonQueryAsync(SqliteCommand command, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(command, nameof(command));

            // ??= keeps any connection the caller already set on the command and fills in the held
            // one only when there is none.
            command.Connection ??= _connection;
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// As an async iterator, none of this body runs until enumeration starts, including the
        /// argument and open checks. Rows are mapped one by one as the reader advances, and the
        /// command is disposed when enumeration ends or the enumerator is disposed.
        /// </summary>
        public async IAsyncEnumerable<T> ExecuteQueryAsync<T>(string commandText, Action<SqliteCommand> configureCommand, Func<SqliteDataReader, T> mapRow)
        {
            ArgumentNullException.ThrowIfNull(configureCommand, nameof(configureCommand));
            ArgumentException.ThrowIfNullOrWhiteSpace(commandText, nameof(commandText));
            if (_connection is null)
                throw new InvalidOperationException("Connection is not open, did you forget to call OpenAsync?");

            await using var command = _connection.CreateCommand();
            command.CommandText = commandText;
            // Runs after CommandText is set and before execution, so the callback can add
            // parameters to the command or change it.
            configureCommand(command);
            var dataReader = await command.ExecuteReaderAsync();
            while (await dataReader.ReadAsync())
            {
                // mapRow receives the live reader positioned on the current row, so it must read
                // its values before the next iteration advances the reader.
                yield return mapRow(dataReader);
            }
        }
    }
}
