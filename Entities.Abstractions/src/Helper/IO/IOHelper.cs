/*
 * Wraps System.IO file and directory calls. Paths pass through SanitizePath, which removes invalid
 * path characters and, on Windows, adds the long-path prefix to rooted paths. Writers create a
 * missing parent directory before writing. Most readers return null for a missing file instead of
 * throwing. It also has helpers that derive project, bin and files folders from the current
 * working directory, and Copy, which reports a missing source through Serilog.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Serilog;

namespace Entities.Abstractions.Helper.IO
{
    public static class IOHelper
    {
        /// <summary>
        /// Computed once when the class is first used; SanitizePath adds the prefix only when this
        /// is true.
        /// </summary>
        private static readonly bool s_isWindows            = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        private static readonly Serilog.ILogger s_logger    = Logger.GetLogger().ForContext(typeof(IOHelper));
        /// <summary>
        /// As a C# literal this is the four-character prefix \\?\ that the summary below describes.
        /// </summary>
        private const string WIN_ESCAPE_MAX_FILE_LENGTH     = "\\\\?\\";

        /// <summary>
        /// By adding "\\?\", this is to Get around the 260 char limit issue in windows with directory names being too long when accessing files
        /// https://stackoverflow.com/a/59519107
        /// 
        /// This avoids "PathTooLongException"
        /// 
        /// 
        /// path.IsPathRooted check:
        /// https://stackoverflow.com/a/6243031
        /// "if you prefix your paths for Windows with \\?\, it will only work for absolute paths"
        /// 
        /// path.StartsWith check:
        /// https://stackoverflow.com/a/26870640
        /// </summary>
        public static string SanitizePath(this string path)
        {
            var tpath = path;
            // Runs on every platform, before the Windows-only prefix step.
            if (PathContainsInvalidCharacters(tpath))
                tpath = RemoveInvalidCharsFromPath(tpath);
            
            // Only for windows:
            if (!s_isWindows)
                return tpath;
            
            // Relative paths keep no prefix, since the summary notes the prefix only works with
            // absolute paths.
            if (!Path.IsPathRooted(tpath))
                return tpath; // shortpath
            
            // Stops the prefix from being added twice when a path that has already been sanitized
            // is passed in again.
            if (tpath.StartsWith(WIN_ESCAPE_MAX_FILE_LENGTH))
                return tpath; // shortpath
            
            return WIN_ESCAPE_MAX_FILE_LENGTH + tpath;
        }
        public static bool PathContainsInvalidCharacters(string path)
        {
            return path.IndexOfAny(Path.GetInvalidPathChars()) >= 0;
        }
        public static string RemoveInvalidCharsFromPath(string path)
        {
            // Splitting on every invalid character and joining with nothing deletes those
            // characters and keeps the rest in order.
            return string.Join("", path.Split(Path.GetInvalidPathChars()));
        }
        public static bool FileNameContainsInvalidCharacters(string fileName)
        {
            return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0;
        }
        public static string RemoveInvalidCharsFromFileName(string fileName)
        {
            return string.Join("", fileName.Split(Path.GetInvalidFileNameChars()));
        }

        public static void WriteToFile( string path, string contents )
        {
            // Checks the parent directory of the unsanitized path; the file itself is written
            // through the sanitized path.
            EnsureDirectoryExists( path );
            File.WriteAllText( SanitizePath( path ), contents );
        }

        public static void WriteAllBytes(string path, byte[] fileBytes)
        {
            EnsureDirectoryExists( path );
            File.WriteAllBytes( SanitizePath( path ), fileBytes );
        }

        public static void WriteToFile( string path, byte[] bytes )
        {
            EnsureDirectoryExists(path);
            File.WriteAllBytes( SanitizePath(path), bytes );
        }

        public static async Task WriteToFileAsync(string path, byte[] bytes)
        {
            EnsureDirectoryExists(path);

            // FileMode.Create truncates an existing file, and FileShare.None blocks other opens
            // until the stream is disposed.
            using ( var fs = File.Open( SanitizePath( path ), FileMode.Create, FileAccess.Write, FileShare.None ) )
            {
                await fs.WriteAsync( bytes, 0, bytes.Length );
            }
        }

        public static void AppendToFile(string path, string contents)
        {
            EnsureDirectoryExists( path );
            File.AppendAllText( SanitizePath( path ), contents );
        }

        public static void CreateDirectory( string path ) { Directory.CreateDirectory( path ); }

        public static byte[] ReadFileBytes( string path )
        {
            if(!FileExists(path))
                return null;

            return File.ReadAllBytes( SanitizePath( path ) );
        }

        public static async Task<byte[]> ReadFileBytesAsync( this string path )
        {
            if(!FileExists(path))
                return null;

            using ( var fs = File.OpenRead( SanitizePath( path ) ) )
            {
                byte[] bytes = new byte[fs.Length];
                // Issues a single ReadAsync for the whole length and does not check how many bytes
                // it returned.
                await fs.ReadAsync( bytes, 0, (int)fs.Length );

                return bytes;
            }
        }

        public static byte[] ReadFileBytes( string path, int bytesToRead )
        {
            if ( !FileExists( path ) )
                return null;

            var fs = new FileStream( SanitizePath( path ), FileMode.Open, FileAccess.Read );

            // Returns null when the file is shorter than requested; otherwise only the first
            // bytesToRead bytes are returned.
            if ( fs.Length < bytesToRead )
            {
                fs.Close();
                return null;
            }

            var buffer = new byte[bytesToRead];
            fs.Position = 0;
            fs.Read( buffer, 0, bytesToRead );

            fs.Close();

            return buffer;
        }

        public static string ReadAllText(string path)
        {
            if (!FileExists( path ))
                return null;

            return File.ReadAllText( SanitizePath( path ) );
        }

        public static string[] ReadAllLines( string path )
        {
            if ( !FileExists( path ) )
                return null;

            return File.ReadAllLines( SanitizePath( path ) );
        }

        public static string GetProjectBinDirectory() {
            var currentDirectory = Directory.GetCurrentDirectory();

            // For a current directory such as C:\repo\app\bin\Debug\net6.0, the split's second
            // part is Debug\net6.0 and removing it leaves C:\repo\app\bin\; the test only matches
            // backslash separators.
            if (!currentDirectory.ToLower().Contains("bin\\"))
                return currentDirectory;

            var projectPathStr = Regex.Split(currentDirectory, @"bin\\", RegexOptions.IgnoreCase)[1];
            return currentDirectory.Replace(projectPathStr, "");
        }

        public static string GetProjectDirectory()
        {
            // Goes three levels up from the current directory: its parent, then two more parents.
            return Directory.GetParent(Environment.CurrentDirectory).Parent.Parent.FullName;
        }

        public static string GetFilesDirectory() {
            var currentDirectory = Directory.GetCurrentDirectory();

            if (!currentDirectory.ToLower().Contains("files\\"))
                return currentDirectory;

            // Works like GetProjectBinDirectory, keeping the path up to and including the first
            // files\ segment.
            var projectPathStr = Regex.Split(currentDirectory, @"files\\", RegexOptions.IgnoreCase)[1];
            return currentDirectory.Replace(projectPathStr, "");
        }

        public static void Copy(string source, string destination, bool overwriteExisting)
        {
            if (FileExists(source))
            {
                var sanitizedDestination = SanitizePath(destination);
                // Creates the destination's parent directory if needed; the directory name is
                // taken from the sanitized destination.
                if (!DirectoryExists(Path.GetDirectoryName(sanitizedDestination)))
                {
                    CreateDirectory(Path.GetDirectoryName(sanitizedDestination));
                }
                File.Copy(SanitizePath(source), sanitizedDestination, overwriteExisting);
            }
            else
            {
                s_logger.Error("You are trying to copy a file that doesn't exist | source:" + source + " - destination:" + destination);
            }
        }

        public static void DeleteFolder(string path, bool deleteContents = true)
        {
            var sanitizedPath = SanitizePath(path);
            // Drops one trailing separator before the existence check and the delete.
            if ( sanitizedPath.EndsWith("\\") || sanitizedPath.EndsWith("/") )
                sanitizedPath = sanitizedPath.Substring(0, sanitizedPath.Length - 1);
            
            // A missing directory is skipped without an error; deleteContents defaults to true.
            if ( DirectoryExists( sanitizedPath ) )
                Directory.Delete( sanitizedPath, deleteContents );
        }

        public static void WriteAllLines(string path, string[] lines)
        {
            // Unlike WriteToFile, this does not create a missing parent directory.
            File.WriteAllLines(SanitizePath(path), lines);
        }

        public static void DeleteFile(string path)
        {
            if (!FileExists(path))
                return;

            File.Delete(SanitizePath(path));
        }

        public static void CreateFile(string filePath, bool overrideFile = false)
        {
            EnsureDirectoryExists(filePath);
            // With overrideFile set, File.Create truncates an existing file to zero length.
            if (FileExists(filePath) && !overrideFile)
                throw new IOException("File already exists:" + filePath);

            File.Create(SanitizePath(filePath)).Close();
        }

        public static bool FileExists(string filePath) { return File.Exists(SanitizePath(filePath)); }

        /// <summary>
        /// Checks the path as given, without SanitizePath.
        /// </summary>
        public static bool DirectoryExists(string directory) { return Directory.Exists(directory); }

        public static void EnsureDirectoryExists(string path)
        {
            string directory = Path.GetDirectoryName(path);
            // A bare file name has an empty directory part and is skipped.
            if (!string.IsNullOrWhiteSpace(directory) && !DirectoryExists(directory))
            {
                CreateDirectory(directory);
            }
        }
    }
}
