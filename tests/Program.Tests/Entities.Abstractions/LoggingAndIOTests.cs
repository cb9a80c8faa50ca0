using System;
using System.IO;
using Entities.Abstractions.Helper;
using Entities.Abstractions.Helper.IO;

namespace Program.Tests.EntitiesAbstractions;

public class LoggingAndIOTests
{
    [Fact]
    public void FileLogger_StartsAFreshLog_AndKeepsThePreviousOneAsOld()
    {
        var dir = Path.Combine(Path.GetTempPath(), "h2-filelogger-" + Guid.NewGuid().ToString("N"));
        // The nested folder does not exist yet; FileLogger has to create it.
        var path = Path.Combine(dir, "nested", "app.log");
        try
        {
            var logger = new FileLogger(path);
            logger.Log("first");
            logger.LogWarning("second", new InvalidOperationException("boom"));
            var lines = File.ReadAllLines(path);
            Assert.EndsWith("Info: first", lines[0]);
            Assert.EndsWith("Warning: second", lines[1]);
            // The exception message goes on its own line after the warning.
            Assert.Equal(" => Exception  : boom", lines[2]);

            new FileLogger(path).LogError("third");
            Assert.Contains("Info: first", File.ReadAllText(path + ".old"));
            Assert.EndsWith("Error:third", File.ReadAllLines(path)[0]);
        }
        finally
        {
            IOHelper.DeleteFolder(dir);
        }
    }

    [Fact]
    public void IOHelper_ReadsNothingForMissingOrShortFiles_AndRefusesToOverwriteOnCreate()
    {
        var dir = Path.Combine(Path.GetTempPath(), "h2-iohelper-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "a", "data.bin");
        try
        {
            // A missing file returns null, not an exception.
            Assert.Null(IOHelper.ReadFileBytes(path));
            IOHelper.WriteToFile(path, new byte[] { 1, 2, 3 });
            // With a count, only that many bytes are read. Asking for more than the file holds
            // returns null.
            Assert.Equal(new byte[] { 1, 2 }, IOHelper.ReadFileBytes(path, 2));
            Assert.Null(IOHelper.ReadFileBytes(path, 4));
            // CreateFile refuses an existing file unless overwrite is set, and overwriting leaves
            // the file empty.
            Assert.Throws<IOException>(() => IOHelper.CreateFile(path));
            IOHelper.CreateFile(path, true);
            Assert.Empty(IOHelper.ReadFileBytes(path));
        }
        finally
        {
            IOHelper.DeleteFolder(dir);
        }
    }
}
