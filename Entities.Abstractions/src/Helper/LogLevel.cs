/*
 * Flag values for log severities that combine bitwise; All sets the four levels and None sets
 * none.
 */
using System;
namespace Entities.Abstractions.Helper
{
    [Flags]
    public enum LogLevel
    {
        None        = 0,
        Info        = 1,        // 0000 0001
        Warning     = 2,        // 0000 0010
        Error       = 4,        // 0000 0100
        Exception   = 8,        // 0000 1000
        All         = Info | Warning | Error | Exception // 0000 1111
    }
    
}
