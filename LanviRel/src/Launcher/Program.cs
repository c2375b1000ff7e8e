/*
 * Resolves channel settings from the folder of the running exe and exits with 1 if that throws
 * InvalidOperationException. It then recovers any interrupted launcher self-update and checks for
 * a new launcher, returning 0 at once when a restart is requested. Otherwise it runs the client
 * update session, printing each status, and starts the client only if the session reports that it
 * can launch.
 */
using System;
using System.IO;
using System.Threading;

using LanviRel.Updater;

namespace LanviRel
{
    /// <summary>
    /// The launcher's start: a console shell over the updater library. The folder that holds
    /// LanviRel.exe is the install root.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            // Assembly.Location is the full path of the running exe, so its directory is the
            // install root.
            string root = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            ChannelSettings settings;
            try
            {
                settings = ChannelSettings.Resolve(root);
            }
            catch (InvalidOperationException ex)
            {
                Console.Error.WriteLine(ex.Message);
                // Exit code 1 is shared by a settings failure and a session that refuses to
                // launch; other exception types from Resolve are not caught here.
                return 1;
            }

            InstallLayout layout = new InstallLayout(root);
            LauncherLog log = new LauncherLog(layout.LogPath);
            Downloader downloader = new Downloader();

            LauncherSelfUpdate.RecoverIfNeeded(layout, settings, log);
            LauncherUpdateDecision decision = new LauncherSelfUpdate(layout, settings, downloader, log)
                .CheckAndApply(Console.WriteLine, CancellationToken.None);
            Console.WriteLine("Launcher update: " + decision.Action + " -- " + decision.Reason);
            // The helper waits for this process to exit before it swaps the files.
            if (decision.RestartRequested)
                return 0;

            UpdateSession session = new UpdateSession(layout, settings, downloader, log);
            bool canLaunch = session.CheckAndUpdate(delegate (SessionStatus status)
            {
                // A status with PercentComplete 40 ends in " (40%)"; with no percent the suffix is
                // empty.
                Console.WriteLine(status.Phase + ": " + status.Message
                    + (status.PercentComplete.HasValue ? " (" + status.PercentComplete + "%)" : ""));
            }, CancellationToken.None);
            if (!canLaunch)
                return 1;

            session.LaunchClient();
            return 0;
        }
    }
}
