/*
 * Unpacks a ZIP archive into a directory created for this call. It refuses archives whose entry
 * count or summed declared uncompressed size exceeds fixed limits, and any entry whose relative
 * name SafePath rejects. Each entry path is resolved under the destination through
 * SafePath.ResolveWithin before anything is written. Files are opened with CreateNew, so an entry
 * mapping to an already written file raises an IOException instead of overwriting it. Any failure
 * deletes the whole destination tree; known failures surface as ArchiveException, while other
 * exceptions are rethrown unchanged after that cleanup.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace LanviRel.Updater
{
    /// <summary>Hostile-archive refusal description for <see cref="ArchiveException"/>.</summary>
    public sealed class ArchiveException : Exception
    {
        public ArchiveException(string message) : base(message) { }
    }

    /// <summary>Extracts a release ZIP archive into a fresh directory.</summary>
    public static class ArchiveExtractor
    {
        /// <summary>Aggregate uncompressed-size guard (16 GiB).</summary>
        public const long MaxTotalUncompressedBytes = 16L * 1024 * 1024 * 1024;

        /// <summary>Archive entry count guard.</summary>
        public const int MaxEntryCount = 200000;

        /// <summary>
        /// Called after each written entry with the 1-based position of that entry and the
        /// archive's entry count; entries whose normalised path is empty are skipped without a
        /// call, so reported positions can jump.
        /// </summary>
        public delegate void ProgressCallback(int entriesDone, int entriesTotal);

        /// <summary>
        /// Extracts <paramref name="archivePath"/> into
        /// <paramref name="destinationDirectory"/>, a directory that must not already
        /// exist. Every entry name is validated with <see cref="SafePath"/> and the
        /// final path is confirmed to stay inside the destination; overwriting an
        /// existing file is treated as impossible. Partial output on failure is removed.
        /// </summary>
        public static ExtractionResult ExtractToNewDirectory(string archivePath, string destinationDirectory, ProgressCallback progress)
        {
            // Requiring a missing destination means the cleanup path can delete the whole
            // directory as output of this call alone.
            if (Directory.Exists(destinationDirectory))
            {
                throw new ArchiveException("destination already exists: " + destinationDirectory);
            }

            ExtractionResult result = new ExtractionResult();
            // Created just before the try, so any failure from here on reaches the catch blocks
            // that remove it.
            Directory.CreateDirectory(destinationDirectory);
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(archivePath))
                {
                    // Checked before any sizes are summed or bytes are written.
                    if (archive.Entries.Count > MaxEntryCount)
                    {
                        throw new ArchiveException("archive declares " + archive.Entries.Count.ToString(CultureInfo.InvariantCulture) + " entries, above the " + MaxEntryCount.ToString(CultureInfo.InvariantCulture) + " limit");
                    }

                    // The sum uses each entry's declared Length and is checked after every
                    // addition, so it stops at the first entry that crosses 16 GiB; for example,
                    // two entries of 9 GiB give 18 GiB on the second step, and the archive is
                    // refused before extraction starts.
                    long declared = 0L;
                    foreach (ZipArchiveEntry candidate in archive.Entries)
                    {
                        declared += candidate.Length;
                        if (declared > MaxTotalUncompressedBytes)
                        {
                            throw new ArchiveException("archive expands beyond the permitted total size");
                        }
                    }

                    int total = archive.Entries.Count;
                    int done = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        done++;
                        // A directory entry has an empty Name, meaning its FullName ends in a
                        // separator, as in 'assets/'.
                        bool entryIsDirectory = entry.Name.Length == 0;

                        // Backslashes become forward slashes and trailing slashes are dropped
                        // before validation, so 'a\b\' and 'a/b/' both become 'a/b'; a name made
                        // only of slashes reduces to empty and is skipped.
                        string entryPath = entry.FullName.Replace('\\', '/').TrimEnd('/');
                        if (entryPath.Length == 0)
                        {
                            continue;
                        }

                        string rejection;
                        if (!SafePath.IsSafeRelative(entryPath, out rejection))
                        {
                            throw new ArchiveException("refused archive entry '" + entry.FullName + "': " + rejection);
                        }

                        // Any UnsafePathException raised during the loop is rewrapped as an
                        // ArchiveException by the catch below.
                        string resolved = SafePath.ResolveWithin(destinationDirectory, entryPath);
                        if (entryIsDirectory)
                        {
                            Directory.CreateDirectory(resolved);
                            result.DirectoriesCreated++;
                        }
                        else
                        {
                            // Parent directories are created here because an archive need not list
                            // directory entries before the files inside them.
                            Directory.CreateDirectory(Path.GetDirectoryName(resolved));
                            // FileMode.CreateNew throws if the target file already exists, for
                            // example when two entries resolve to the same path, so one entry
                            // cannot replace another's output.
                            using (Stream source = entry.Open())
                            using (FileStream target = new FileStream(resolved, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 128))
                            {
                                source.CopyTo(target);
                            }
                            result.FilesWritten++;
                            // Adds the entry's declared Length rather than a count of the bytes
                            // actually copied.
                            result.BytesWritten += entry.Length;
                        }

                        if (progress != null)
                        {
                            progress(done, total);
                        }
                    }
                }
            }
            catch (InvalidDataException error)
            {
                // InvalidDataException comes from System.IO.Compression when the archive or an
                // entry's data cannot be read as ZIP.
                CleanUpFailedExtraction(destinationDirectory);
                throw new ArchiveException("archive is corrupt or incomplete: " + error.Message);
            }
            catch (UnsafePathException error)
            {
                CleanUpFailedExtraction(destinationDirectory);
                throw new ArchiveException(error.Message);
            }
            catch
            {
                // Any other failure, such as an IOException from CreateNew, still removes the
                // partial tree but keeps its original exception type and stack.
                CleanUpFailedExtraction(destinationDirectory);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Runs only from the catch blocks above; DeleteDirectoryIfExists already retries transient
        /// failures, and whatever still fails is discarded so the extraction error is what
        /// propagates.
        /// </summary>
        private static void CleanUpFailedExtraction(string destinationDirectory)
        {
            try
            {
                FileSystemOperations.DeleteDirectoryIfExists(destinationDirectory);
            }
            catch (Exception)
            {
                // Best effort: the original failure is reported by the caller.
            }
        }
    }

    /// <summary>Result of a successful archive extraction.</summary>
    public sealed class ExtractionResult
    {
        /// <summary>
        /// Counts only file entries; directory entries go to DirectoriesCreated, and entries
        /// skipped for an empty path go to neither.
        /// </summary>
        public int FilesWritten { get; set; }

        public int DirectoriesCreated { get; set; }

        public long BytesWritten { get; set; }
    }
}
