using System;

namespace Entities.Connection.DataTransport
{
    /// <summary>
    /// Public exception that is of use for cross-context handling
    /// </summary>
    public class DataTransportException : Exception
    {
        /// <summary>
        /// Wraps transport start and listen failures so callers can catch a single type.
        /// </summary>
        public DataTransportException(){}
        public DataTransportException(string message): base(message){}
        public DataTransportException(string message, Exception innerException): base(message,innerException){}
    }
}
