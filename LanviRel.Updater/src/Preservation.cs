using System;
using System.Collections.Generic;
using System.IO;

namespace LanviRel.Updater
{
    /// <summary>What carrying the player's files into a new client did.</summary>
    public sealed class PreservationResult
    {
        /// <summary>Preserved files copied from the previous client into the new one.</summary>
        public int Restored { get; set; }

        /// <summary>Preserved files the release ships itself; the release's copy stays.</summary>
        public int SupersededByRelease { get; set; }

        /// <summary>Files of the previous client neither preserved nor shipped, dropped with the backup.</summary>
        public int Discarded { get; set; }
    }

    /// <summary>
    /// Carries the player's files from the previous client into a newly promoted one. The
    /// manifest's additionalPreservedPaths ('/'-separated, relative to the client folder) are
    /// the only player files: a file at or under one of them survives the update.
    /// </summary>
    public sealed class Preservation
    {
        private readonly List<string> _preservedPaths = new List<string>();

        public Preservation(IList<string> additionalPreservedPaths)
        {
            foreach (string path in additionalPreservedPaths ?? new string[0])
            {
                _preservedPaths.Add(path.Replace('\\', '/').TrimEnd('/'));
            }
        }

        public PreservationResult RestoreInto(string backupDirectory, string clientDirectory)
        {
            PreservationResult result = new PreservationResult();
            foreach (string file in Directory.GetFiles(backupDirectory, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(backupDirectory.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
                string target = SafePath.ResolveWithin(clientDirectory, relative);
                bool shipped = File.Exists(target);
                if (!IsPreserved(relative))
                {
                    // A release file that was there before is simply replaced; anything else is obsolete.
                    if (!shipped)
                    {
                        result.Discarded++;
                    }
                }
                else if (shipped)
                {
                    result.SupersededByRelease++;
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                    result.Restored++;
                }
            }
            return result;
        }

        private bool IsPreserved(string relative)
        {
            foreach (string preserved in _preservedPaths)
            {
                if (string.Equals(relative, preserved, StringComparison.OrdinalIgnoreCase)
                    || relative.StartsWith(preserved + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
