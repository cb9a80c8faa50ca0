using Microsoft.Data.Sqlite;
using System;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    /// <summary>
    /// This exception tells the caller of a database access violation when using optimistic concurrency control (OCC).
    /// For example when updating a row but the checksum of that row has changed since the update was read
    /// </summary>
    public class SQLiteOptimisticConcurrencyException : Exception
    {
        /// <summary>
        /// Initializes a new exception with the default message
        /// <see cref="Exception.Exception()"/> for more details
        /// </summary>
        public SQLiteOptimisticConcurrencyException()
        {
            //Nothing to do here
        }

        /// <summary>
        /// Initializes a new exception <see cref="Exception.Exception(string)"/> for more details
        /// </summary>
        /// <param name="message">The message to pass to the parent <see cref="Exception"/></param>
        public SQLiteOptimisticConcurrencyException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new exception <see cref="Exception.Exception(string, Exception)"/> for more details
        /// </summary>
        /// <param name="message">The message to pass to the parent <see cref="Exception"/></param>
        /// <param name="innerException">The exception that lead to this one</param>
        public SQLiteOptimisticConcurrencyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Shortcut extension class to <see cref="SqliteParameterCollection"/> for this lib
    /// </summary>
    internal static class SQLiteExtensions
    {
        /// <summary>
        /// Sets the value on the parameter given the key, storing <see cref="DBNull"/> for a null value
        /// </summary>
        /// <param name="this">The parameter collection to operate on</param>
        /// <param name="key">The key for the parameter to modify</param>
        /// <param name="value">The new value to set on the parameter</param>
        /// <returns>The same parameter collection for chaining</returns>
        public static SqliteParameterCollection SafeSetValue(this SqliteParameterCollection @this, string key, string value)
        {
            // A null value is stored as DBNull, because SQLite parameters need an explicit
            // database null. The key must already exist in the collection.
            @this[key].Value = value ?? (object)DBNull.Value;
            return @this;
        }
    }
}
