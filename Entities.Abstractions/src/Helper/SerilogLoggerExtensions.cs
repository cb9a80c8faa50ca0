/*
 * Adds the caller's member name, file path and line number as properties on a Serilog logger.
 */
using System.Runtime.CompilerServices;
using Serilog;

namespace Entities.Abstractions.Helper
{
    public static class SerilogLoggerExtensions
    {
        public static Serilog.ILogger WithSourceInfo (
            this                Serilog.ILogger    logger,
            [CallerMemberName]  string       memberName     = "",
            [CallerFilePath]    string       sourceFilePath = "",
            [CallerLineNumber]  int          sourceLineNumber = 0)
        {
            // The compiler fills the three values at the call site; false logs them as plain
            // scalars without destructuring.
            return logger
                .ForContext("MemberName"   , memberName                 , false)
                .ForContext("FilePath"     , sourceFilePath             , false)
                .ForContext("LineNumber"   , sourceLineNumber           , false);
        }
    }
}
