/*
 * Writes log lines to standard output; info and warning entries carry a UTC timestamp and a level
 * tag.
 */
using System;

namespace Entities.Abstractions.Helper
{
    public class ConsoleLogger : ILogger 
    {
        public void Log(object message)                                     { Log( message?.ToString() ?? "(null)" ); }
        /// <summary>
        /// A non-null exception is printed on its own line after the message, using the exception's
        /// ToString output.
        /// </summary>
        public void Log(string message, Exception exception = null)         { Console.WriteLine( string.Format("{0:yyyy-MM-dd HH:mm:ss} [INFO]: {1}", DateTime.UtcNow, message)); if ( exception != null ) Console.WriteLine(string.Format("Exception: {0}", exception)); }
        public void LogWarning(object message)                              { LogWarning( message?.ToString() ?? "(null)" ); }
        public void LogWarning(string message, Exception exception = null)  { Console.WriteLine( string.Format("{0:yyyy-MM-dd HH:mm:ss} [WARNING]: {1}", DateTime.UtcNow, message)); if ( exception != null ) Console.WriteLine(string.Format("Exception: {0}", exception)); }
        /// <summary>
        /// Errors are printed as the raw message, with no timestamp or level tag, and a null
        /// message is passed straight to Console.WriteLine.
        /// </summary>
        public void LogError(object message)                                { Console.WriteLine(message); }
        public void LogException(Exception exception)                       { Console.WriteLine( string.Format("{0:yyyy-MM-dd HH:mm:ss} [EXCEPTION]: {1}", DateTime.UtcNow, exception));  }
    }
}
