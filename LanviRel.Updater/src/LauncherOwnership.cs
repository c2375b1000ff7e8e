using System;
using System.Collections.Generic;
using System.IO;

namespace LanviRel.Updater
{
    /// <summary>
    /// Which files a launcher release is allowed to own.
    ///
    /// <para>This is the answer to "can the updater overwrite the game?". A
    /// launcher release may contain only bare .exe, .dll and .config files, and
    /// must include the launcher, its updater assembly and the helper.</para>
    /// </summary>
    public static class LauncherOwnership
    {
        public const string EntrypointFileName = "LanviRel.exe";
        public const string HelperFileName = "LanviRel.Updater.Helper.exe";

        /// <summary>
        /// The files an install already has before any launcher update has ever
        /// been applied. The install record falls back to these as its ownership
        /// baseline, so a first managed update may replace exactly the release's
        /// own files and nothing else.
        /// </summary>
        public static readonly string[] BaselineFiles = new[]
        {
            EntrypointFileName,
            "LanviRel.Updater.dll",
            HelperFileName
        };

        /// <summary>Whether a file name may ever belong to a launcher release.</summary>
        public static bool IsOwnableFileName(string name, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(name))
            {
                reason = "empty file name";
                return false;
            }

            // Checking the extension alone would pass "../../Client.exe" — a path
            // with the right ending. Reject anything that is not a bare file name.
            if (name.Length > 64)
            {
                reason = "file name exceeds 64 characters";
                return false;
            }

            foreach (char c in name)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '.' || c == '-' || c == '_';
                if (!ok)
                {
                    reason = "file name contains an unsupported character";
                    return false;
                }
            }

            // A leading dot would make a hidden-style name and Windows strips a trailing dot, so
            // both are refused.
            if (name.StartsWith(".", StringComparison.Ordinal) || name.EndsWith(".", StringComparison.Ordinal))
            {
                reason = "file name starts or ends with a dot";
                return false;
            }

            string lower = name.ToLowerInvariant();
            bool isLauncherFile = lower.EndsWith(".exe", StringComparison.Ordinal)
                || lower.EndsWith(".dll", StringComparison.Ordinal)
                || lower.EndsWith(".config", StringComparison.Ordinal);
            if (!isLauncherFile)
            {
                reason = "only .exe, .dll and .config belong to a launcher release";
                return false;
            }

            // Reserved device names: Windows treats "CON.exe" as the console, so
            // refuse the whole family rather than reason about which are live.
            string stem = lower.Split('.')[0];
            foreach (string reserved in new[] { "con", "prn", "aux", "nul", "com1", "com2", "com3", "com4",
                "com5", "com6", "com7", "com8", "com9", "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9" })
            {
                if (stem == reserved)
                {
                    reason = "'" + name + "' is a reserved device name";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The files a launcher package proposes, taken from its own payload
        /// rather than trusted from a list. Subdirectories are refused outright:
        /// a directory inside the launcher package is either a packaging mistake or
        /// an attempt to place files somewhere the ownership rules do not cover.
        /// </summary>
        public static IList<string> ReadCandidateFiles(string stagingDirectory)
        {
            List<string> files = new List<string>();
            // Names come from the extracted staging directory itself, so the plan covers exactly
            // what will be copied.
            foreach (string entry in Directory.GetFileSystemEntries(stagingDirectory))
            {
                string name = Path.GetFileName(entry);
                if (Directory.Exists(entry))
                {
                    throw new LauncherUpdateException(
                        "the launcher package contains a directory: '" + name + "'");
                }

                string reason;
                if (!IsOwnableFileName(name, out reason))
                {
                    throw new LauncherUpdateException(
                        "the launcher package contains '" + name + "': " + reason);
                }

                files.Add(name);
            }

            // The release must ship all baseline files, compared ignoring case as Windows file
            // names are.
            foreach (string required in BaselineFiles)
            {
                if (!files.Exists(delegate (string f) { return string.Equals(f, required, StringComparison.OrdinalIgnoreCase); }))
                {
                    throw new LauncherUpdateException(
                        "the launcher package does not contain " + required);
                }
            }

            // Sorted so the plan lists files in a stable order whatever the file system returns.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }
    }

    /// <summary>
    /// The manifest of what this launcher installation owns.
    ///
    /// <para>The absence of a record means "the release's own baseline", so an
    /// install that has never been updated needs no record to be updated.</para>
    /// </summary>
    public sealed class LauncherInstallRecord
    {
        public string Version { get; set; }
        public string ReleaseId { get; set; }
        public IList<string> Files { get; set; }

        public LauncherInstallRecord()
        {
            Files = new List<string>();
        }

        /// <summary>
        /// Reads the record, or synthesises the baseline when there is none or it
        /// is unreadable. An unreadable record is treated as absent rather than as
        /// an empty ownership list, because "own nothing" would make every launcher
        /// update decline to touch a file the release installed last time.
        /// </summary>
        public static LauncherInstallRecord LoadOrBaseline(string path, string currentVersion)
        {
            // The baseline owns exactly the three BaselineFiles and has no release id.
            LauncherInstallRecord baseline = new LauncherInstallRecord
            {
                Version = currentVersion,
                ReleaseId = null,
                Files = new List<string>(LauncherOwnership.BaselineFiles)
            };

            if (!File.Exists(path))
            {
                return baseline;
            }

            try
            {
                Dictionary<string, object> doc = Json.ParseObject(File.ReadAllText(path, System.Text.Encoding.UTF8));
                LauncherInstallRecord record = new LauncherInstallRecord
                {
                    Version = Json.OptionalString(doc, "version", currentVersion),
                    ReleaseId = Json.OptionalString(doc, "releaseId", null),
                    Files = new List<string>()
                };

                foreach (string name in Json.OptionalStringArray(doc, "files"))
                {
                    string reason;
                    // Hand-editing the record must not let a launcher update be
                    // tricked into deleting arbitrary files, so only names the
                    // ownership rules would themselves accept survive the read.
                    if (LauncherOwnership.IsOwnableFileName(name, out reason))
                    {
                        record.Files.Add(name);
                    }
                }

                // A record whose names were all filtered out falls back to the baseline instead of
                // owning nothing.
                if (record.Files.Count == 0)
                {
                    return baseline;
                }

                return record;
            }
            catch (JsonException)
            {
                return baseline;
            }
            catch (IOException)
            {
                return baseline;
            }
            catch (UnauthorizedAccessException)
            {
                return baseline;
            }
        }

        public void Save(string path)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // Version must not be null here, since Quote rejects null; a null release id is
            // written as JSON null.
            builder.Append("{\n  \"version\": ").Append(Json.Quote(Version));
            builder.Append(",\n  \"releaseId\": ").Append(ReleaseId == null ? "null" : Json.Quote(ReleaseId));
            builder.Append(",\n  \"files\": [");
            for (int i = 0; i < Files.Count; i++)
            {
                builder.Append(i == 0 ? "\n    " : ",\n    ").Append(Json.Quote(Files[i]));
            }

            builder.Append(Files.Count == 0 ? "]" : "\n  ]");
            builder.Append("\n}\n");

            // Throws for a bare file name with no directory part, because GetDirectoryName then
            // returns an empty string.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, builder.ToString(), new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// The owned files the new release no longer ships, so they can be removed
        /// when the update is promoted. A rename deletes the old name: leaving it
        /// behind would ship a stale executable the next record no longer remembers.
        /// </summary>
        public IList<string> ObsoleteAgainst(IEnumerable<string> candidateFiles)
        {
            List<string> candidates = new List<string>(candidateFiles);
            List<string> obsolete = new List<string>();
            foreach (string owned in Files)
            {
                // A file owned before but missing from the new release is obsolete; names that
                // match ignoring case count as kept.
                if (!candidates.Exists(delegate (string f) { return string.Equals(f, owned, StringComparison.OrdinalIgnoreCase); }))
                {
                    obsolete.Add(owned);
                }
            }

            return obsolete;
        }
    }

    /// <summary>A launcher update that cannot be built or applied, with a message safe to show.</summary>
    public sealed class LauncherUpdateException : Exception
    {
        public LauncherUpdateException(string message) : base(message) { }
    }
}
