using System;

namespace Entities.Abstractions.Helper
{
    //use a wrapper class to provide errors and the system.diagnostics logger
    //so changing the logging system doesn't completely mess it all up..
    // Internal: every ILogger outside this assembly is Serilog.ILogger, and a public one here made
    // the name ambiguous wherever both namespaces are imported.
    internal interface ILogger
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
