/*
 * Appends log entries to a single file. The constructor first copies any existing file to a path
 * ending in ".old" and then empties the original file. Each entry reopens the file through
 * IOHelper.AppendToFile and writes a local-time stamp, a level prefix and the message. Any
 * exception's message and stack trace follow on separate lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Entities.Abstractions.Helper.IO;

namespace Entities.Abstractions.Helper
{
    public class FileLogger : ILogger
    {
        private string logFilePath;

        public FileLogger(string logFilePath)
        {
            this.logFilePath = logFilePath;
            // Runs once per instance, so creating a second logger on the same path replaces the
            // ".old" copy with the current log.
            MoveOldLog(logFilePath);
        }

        public void Log(object message) { Log(message?.ToString() ?? "(null)"); }
        public void Log(string message, Exception exception = null) { Write("Info: " + message, exception); }
        public void LogWarning(object message) { LogWarning(message?.ToString() ?? "(null)"); }
        public void LogWarning(string message, Exception exception = null) { Write("Warning: " + message, exception); }
        public void LogError(object message) { Write(string.Format("Error:{0}", message)); }
        public void LogException(Exception ex) { Write("Exception: ", ex); }

        private void Write(object message, Exception exception = null)
        {
            var success = false;
            // Retries with no limit as long as IOException is thrown; any other exception leaves
            // the loop and reaches the caller.
            while (!success)
            {
                try
                {
                    // We open the file and close it for every entry to enable hotreloading the file
                    IOHelper.AppendToFile(logFilePath, string.Format("{0}{1}\n", GetDateTimeStamp(), message));
                    // The exception lines are separate appends, so a retry after one of them has
                    // succeeded writes the message line again.
                    if (exception != null)
                    {
                        IOHelper.AppendToFile(logFilePath, " => Exception  : " + exception.Message + "\n");
                        IOHelper.AppendToFile(logFilePath, " => StackTrace : " + exception.StackTrace + "\n");
                    }
                    success = true;
                }
                catch (IOException) // The file is already opened, we wait a millisecond
                {
                    Thread.Sleep(1);
                }
            }
        }

        private static void MoveOldLog(string path)
        {
            // IOHelper.Copy logs an error rather than throwing when there is no earlier log to
            // copy.
            IOHelper.Copy(path, path + ".old", true);
            IOHelper.CreateFile(path, true); // Recreate the file so it's clean
        }

        /// <summary>
        /// Uses local time in the current culture's short formats, unlike the UTC stamp used by
        /// ConsoleLogger.
        /// </summary>
        private static string GetDateTimeStamp() { return "[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "] - "; }
    }
}
