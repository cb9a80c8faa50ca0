using System;

namespace Entities.Abstractions.Helper
{
    //use a wrapper class to provide errors and the system.diagnostics logger
    //so changing the logging system doesn't completely mess it all up..
    public interface ILogger
    {
        /// <summary>
        /// The object overloads take any message; the string ones can also carry an exception.
        /// </summary>
        void Log(object message);
        void Log(string message, Exception exception = null);
        
        void LogWarning(object message);
        void LogWarning(string message, Exception exception = null);
        
        void LogError(object message);
        
        void LogException(Exception ex);
    }
}
