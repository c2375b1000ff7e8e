using System;
using System.IO;
using System.Text;
using System.Threading;

namespace LanviRel.Updater
{
    /// <summary>
    /// Filesystem primitives: file replacement through a temporary, directory
    /// promotion, copying and removal with retries for transient failures.
    /// </summary>
    public static class FileSystemOperations
    {
        /// <summary>
        /// Writes <paramref name="content"/> to <paramref name="path"/> so a crash never
        /// leaves a half-written file: write a temporary, flush it to disk, then swap it
        /// into place.
        /// </summary>
        public static void WriteFileAtomic(string path, string content)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The temporary file sits next to the target so the final move stays on the same
            // volume.
            string temporary = path + ".tmp";
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(content);
                writer.Flush();
                // Flush(true) pushes the data through the OS cache to disk before the rename makes
                // it visible.
                stream.Flush(true);
            }

            RetryOnTransientIo(delegate
            {
                // File.Move on .NET Framework cannot overwrite, so the old file is deleted first.
                // A crash between the delete and the move leaves only the .tmp file.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(temporary, path);
            });
        }

        /// <summary>
        /// Removes a directory tree, retrying briefly for transient Windows sharing
        /// failures. A missing directory is success.
        /// </summary>
        public static void DeleteDirectoryIfExists(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            RetryOnTransientIo(delegate
            {
                // Read-only attributes are cleared inside the retry, so files that appear between
                // attempts are handled too.
                ClearReadOnlyAttributes(path);
                Directory.Delete(path, true);
            });
        }

        /// <summary>Removes a single file, retrying briefly for transient sharing failures.</summary>
        public static void DeleteFileIfExists(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            RetryOnTransientIo(delegate { File.Delete(path); });
        }

        /// <summary>
        /// Renames a directory atomically on the same volume. Callers must only
        /// use this to promote or discard a shadow directory.
        /// </summary>
        public static void MoveDirectory(string source, string destination)
        {
            RetryOnTransientIo(delegate { Directory.Move(source, destination); });
        }

        /// <summary>Recursive copy that overwrites existing files in the destination.</summary>
        public static void CopyDirectory(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (string directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                // Paths are made relative by cutting off the source prefix, which assumes source
                // is written the same way as the paths that Directory enumeration returns.
                string relative = directory.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(destination, relative));
            }

            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string target = Path.Combine(destination, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// Clears read-only attributes so a tree delete cannot fail on files copied
        /// from a read-only source.
        /// </summary>
        private static void ClearReadOnlyAttributes(string directory)
        {
            foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(file);
                    if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                    }
                }
                catch (IOException)
                {
                    // Best effort: a file that disappears concurrently is already gone.
                }
                catch (UnauthorizedAccessException)
                {
                    // Best effort: a file that disappears concurrently is already gone.
                }
            }
        }

        private const int RetryCount = 5;

        private const int RetryDelayMilliseconds = 200;

        /// <summary>
        /// Runs an I/O action, retrying a bounded number of times when the failure is
        /// transient. Antivirus and Search Indexer commonly hold a file open for a few
        /// hundred milliseconds after its last write; a tree delete or a rename would
        /// otherwise fail with IOException "access denied". The delay grows with each
        /// attempt and the number of attempts is bounded by RetryCount, so a genuinely
        /// locked target still fails promptly rather than hanging the launcher.
        /// </summary>
        private static void RetryOnTransientIo(Action action)
        {
            int attempt = 1;
            while (true)
            {
                try
                {
                    action();
                    return;
                }
                // The failure of the last attempt propagates to the caller.
                catch (IOException) when (attempt < RetryCount)
                {
                }
                catch (UnauthorizedAccessException) when (attempt < RetryCount)
                {
                }
                // Waits grow by 200 ms each time (200, 400, 600, 800 ms), so four retries add at
                // most 2 seconds before the fifth failure propagates.
                Thread.Sleep(RetryDelayMilliseconds * attempt);
                attempt++;
            }
        }
    }
}
