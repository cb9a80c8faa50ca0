/*
 * Sets up a global Serilog logger and adapts it to this code's ILogger interface. The static
 * constructor installs a console sink at Verbose level only when no logger has been assigned yet.
 * SerilogLogger sends each call to the static Serilog.Log methods.
 */
using System;
using Serilog;

namespace Entities.Abstractions.Helper
{
    public static class Logger
    {
        static Logger()
        {
            // Leaves a logger that the host has already configured untouched, so this is only a
            // fallback.
            if( Serilog.Log.Logger == Serilog.Core.Logger.None )
            {
                Serilog.Log.Logger = new LoggerConfiguration()
                    .WriteTo.Console(restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();
            }
        }

        public static Serilog.ILogger GetLogger() { return Serilog.Log.Logger; }
        /// <summary>
        /// Adds the SourceContext property for T to each event written through the returned logger.
        /// </summary>
        public static Serilog.ILogger GetLogger<T>() { return GetLogger().ForContext<T>(); }
    }
    
    public class SerilogLogger : ILogger
    {
        /// <summary>
        /// A null message becomes an empty string rather than the "(null)" text used by the other
        /// loggers.
        /// </summary>
        public void Log( object message ) { Log( message?.ToString() ?? string.Empty, null ); }
        public void Log( string message, Exception exception = null ) { Serilog.Log.Information( exception, message ); }
        public void LogWarning( object message ) { LogWarning( message?.ToString() ?? string.Empty, null ); }
        public void LogWarning( string message, Exception exception = null ) { Serilog.Log.Warning( exception, message ); }
        public void LogError( object message ) { Serilog.Log.Error( message?.ToString() ?? string.Empty ); }
        /// <summary>
        /// Logs at Fatal level with the exception's own message as the template, so a null
        /// exception throws here.
        /// </summary>
        public void LogException( Exception exception ) { Serilog.Log.Logger.Fatal( exception, exception.Message ); }
    }
}
