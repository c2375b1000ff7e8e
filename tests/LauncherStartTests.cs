/*
 * Runs the built LanviRel.exe as a real process from a fresh install root against the published
 * update site, checking its exit code, console output and the client's started.txt as proof that
 * the game client launched. The first test takes one install through a first install, an
 * up-to-date start, an update that must keep a preserved saves folder, and an offline start after
 * the client manifest is removed. The second checks that being offline with no client installed
 * fails and creates no client folder.
 */
using System.IO;
using Xunit;

namespace LanviRel.Tests
{
    /// <summary>LanviRel.exe run as a process against the update-service stand-in.</summary>
    public class LauncherStartTests
    {
        [Fact]
        public void InstallsUpdatesKeepsPlayerFilesAndPlaysOffline()
        {
            Support.ClearSite();
            string root = Support.NewInstallRoot();
            string exe = Path.Combine(root, "LanviRel.exe");
            string started = Path.Combine(root, "client", "started.txt");
            string output;
            try
            {
                Support.Publish("client", Support.GameClient, "1.0.0");
                Assert.Equal(0, Support.Run(exe, out output));
                Assert.Contains("No client installed yet.", output);
                // The client runs as its own process and may write started.txt after the launcher
                // exits, so the test waits for the file instead of checking it at once.
                Assert.True(Support.WaitForFile(started));

                // Removing the file before each run makes the next wait prove a new client start,
                // not the previous one.
                File.Delete(started);
                Assert.Equal(0, Support.Run(exe, out output));
                Assert.Contains("LanviRel 1.0.0 is up to date.", output);
                Assert.True(Support.WaitForFile(started));

                string save = Path.Combine(root, "client", "saves", "slot1.sav");
                Directory.CreateDirectory(Path.GetDirectoryName(save));
                File.WriteAllText(save, "level 7");
                // Publishing 1.1.0 with "--preserve saves" marks the saves folder as kept, so
                // slot1.sav must still read "level 7" after the update.
                Support.Publish("client", Support.GameClient, "1.1.0", "--preserve", "saves");
                Assert.Equal(0, Support.Run(exe, out output));
                Assert.Contains("Updating from 1.0.0 to 1.1.0.", output);
                Assert.Equal("level 7", File.ReadAllText(save));
                Assert.True(Support.WaitForFile(started));

                File.Delete(started);
                // Without the client manifest the update check fails, yet the launcher still exits
                // 0, starts the installed 1.1.0 and records the failure in state/launcher.log.
                File.Delete(Support.ClientManifest);
                Assert.Equal(0, Support.Run(exe, out output));
                Assert.Contains("Could not check for updates -- starting LanviRel 1.1.0.", output);
                Assert.True(Support.WaitForFile(started));
                Assert.Contains("update check failed", File.ReadAllText(Path.Combine(root, "state", "launcher.log")));
            }
            finally
            {
                Support.DeleteQuietly(root);
            }
        }

        [Fact]
        public void OfflineWithNoInstalledClientDoesNotPlay()
        {
            Support.ClearSite();
            string root = Support.NewInstallRoot();
            try
            {
                string output;
                Assert.NotEqual(0, Support.Run(Path.Combine(root, "LanviRel.exe"), out output));
                Assert.Contains("Could not reach the update service", output);
                Assert.False(Directory.Exists(Path.Combine(root, "client")));
            }
            finally
            {
                Support.DeleteQuietly(root);
            }
        }
    }
}
