using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace LanviRel.Updater
{
    /// <summary>
    /// The evidence that an updated launcher started.
    ///
    /// <para>The file name carries the transaction id, so a marker written for one
    /// update can never settle a plan it does not belong to. The body is the UTC
    /// time it was written.</para>
    ///
    /// <para>It is not proof the <i>game</i> works — only that this launcher
    /// executable started and reached the point of writing one.</para>
    /// </summary>
    public static class StartupMarker
    {
        /// <summary>The path of the marker for one update transaction.</summary>
        public static string PathFor(InstallLayout layout, string transactionId)
        {
            // Example: transaction "1.4.0-20240101120000" gives
            // "launcher-update-1.4.0-20240101120000.ok" in the state directory.
            return Path.Combine(layout.StateDirectory, "launcher-update-" + transactionId + ".ok");
        }

        public static void Write(string markerPath)
        {
            try
            {
                // The directory is created first so a fresh install's missing state folder does
                // not cause the write to fail.
                Directory.CreateDirectory(Path.GetDirectoryName(markerPath));
                File.WriteAllText(markerPath,
                    DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\n",
                    new UTF8Encoding(false));
            }
            catch (IOException)
            {
                // Failing to write the marker must never stop the game from
                // launching.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
