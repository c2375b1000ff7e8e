using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace LanviRel.Updater
{
    /// <summary>
    /// A small log so a broken update can be diagnosed after the fact, which is the
    /// least a zero-touch updater owes the people it acts on without asking.
    ///
    /// <para>The log is bounded: one file, cleared whenever it grows past half a
    /// megabyte. An unattended program that can fill a disk by forgetting to clean
    /// up is a bigger problem than the lost detail.</para>
    ///
    /// <para>Logging never throws. A launcher that cannot write its log must still
    /// launch the game, so every failure here is swallowed.</para>
    /// </summary>
    public sealed class LauncherLog
    {
        /// <summary>
        /// 512 KiB; once the file passes this size the next write empties it first, so the log
        /// peaks at roughly this plus one line.
        /// </summary>
        private const long MaxBytes = 512L * 1024L;

        private readonly string _path;
        private readonly object _gate = new object();

        public LauncherLog(string path)
        {
            _path = path;
        }

        public void Write(string message)
        {
            // The timestamp is UTC with a literal Z and the invariant culture, so lines sort and
            // read the same on every locale.
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + "Z  " + message;

            // The lock orders size check, truncation and append within this instance; other
            // instances or processes writing the same file are not covered.
            lock (_gate)
            {
                try
                {
                    string dir = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // Truncating rather than rotating keeps at most one file on disk, at the cost
                    // of losing all earlier lines.
                    if (File.Exists(_path) && new FileInfo(_path).Length > MaxBytes)
                    {
                        File.WriteAllText(_path, string.Empty, new UTF8Encoding(false));
                    }

                    File.AppendAllText(_path, line + Environment.NewLine, new UTF8Encoding(false));
                }
                catch (IOException)
                {
                    // Logging is best effort. Losing a line is preferable to
                    // refusing to launch because the log file is locked.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
