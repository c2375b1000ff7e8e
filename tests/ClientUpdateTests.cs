/*
 * Drives client updates end to end against temporary install folders. One test applies a package
 * directly through UpdateTransaction and then recovers an interrupted apply. One calls
 * UpdatePlanner for three manifests. Two run UpdateSession against a local site that Support
 * publishes to. Each test deletes its folder in a finally block.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using LanviRel.Updater;
using Xunit;

namespace LanviRel.Tests
{
    /// <summary>A client update through UpdateTransaction and UpdateSession, as the launcher calls them.</summary>
    public class ClientUpdateTests
    {
        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Uses the version as both clientVersion and releaseId. The package URL is a file URL,
        /// which only the local-development policy accepts. extraFields follows a comma directly,
        /// so every caller passes at least one JSON member.
        /// </summary>
        static UpdateManifest Manifest(string package, string version, string extraFields)
        {
            return UpdateManifest.Parse("{\"schemaVersion\": 1, \"channel\": \"prod\", \"clientVersion\": \"" + version
                + "\", \"releaseId\": \"" + version + "\", \"package\": {\"url\": \"file:///" + package.TrimStart('/')
                + "\", \"sizeBytes\": 1, \"sha256\": \"" + new string('0', 64) + "\"}, \"executablePath\": \"Game.exe\","
                + " \"required\": true, " + extraFields + "}",
                Channel.Prod, PackageOriginPolicy.LocalDevelopment());
        }

        [Fact]
        public void ApplyCarriesPreservedFilesOverAndDropsObsoleteOnes()
        {
            string root = Support.NewDirectory();
            try
            {
                InstallLayout layout = new InstallLayout(root);
                Write(Path.Combine(layout.ClientDirectory, "Game.exe"), "old game");
                Write(Path.Combine(layout.ClientDirectory, "saves", "slot1.sav"), "player save");
                Write(Path.Combine(layout.ClientDirectory, "config", "settings.ini"), "player settings");
                Write(Path.Combine(layout.ClientDirectory, "old.dll"), "obsolete");

                string release = Path.Combine(root, "release");
                Write(Path.Combine(release, "Game.exe"), "new game");
                Write(Path.Combine(release, "config", "settings.ini"), "release settings");
                string package = Path.Combine(root, "release.zip");
                ZipFile.CreateFromDirectory(release, package);

                // The old client has Game.exe, a save, a settings file and old.dll. The release
                // ships Game.exe and config/settings.ini. The preserved paths are "saves" and
                // config\settings.ini; Preservation turns the backslash into '/'.
                PreservationResult result = new UpdateTransaction(layout, null)
                    .Apply(package, Manifest(package, "2.0.0", "\"additionalPreservedPaths\": [\"saves\", \"config\\\\settings.ini\"]"), null);

                // Following Preservation's rules: saves/slot1.sav is preserved and not shipped, so
                // it is restored. config/settings.ini is preserved but shipped, so it is
                // superseded. old.dll is neither, so it is discarded. Game.exe is shipped and not
                // preserved, so it counts in none of the three.
                Assert.Equal(1, result.Restored);
                Assert.Equal(1, result.SupersededByRelease);
                Assert.Equal(1, result.Discarded);
                Assert.Equal("new game", File.ReadAllText(Path.Combine(layout.ClientDirectory, "Game.exe")));
                Assert.Equal("player save", File.ReadAllText(Path.Combine(layout.ClientDirectory, "saves", "slot1.sav")));
                Assert.Equal("release settings", File.ReadAllText(Path.Combine(layout.ClientDirectory, "config", "settings.ini")));
                Assert.False(File.Exists(Path.Combine(layout.ClientDirectory, "old.dll")));
                // A successful apply removes the backup of the previous client.
                Assert.False(Directory.Exists(layout.BackupDirectory));

                // Stopped after the new state is saved: recovery puts the previous state back with the client.
                UpdateTransaction stopped = new UpdateTransaction(layout, delegate (string step) { if (step == "Committing") throw new IOException(step); });
                Assert.Throws<IOException>(() => stopped.Apply(package, Manifest(package, "3.0.0", "\"allowDowngrade\": false"), null));
                Assert.Equal(RecoveryOutcome.RolledBack, stopped.RecoverIfNeeded());
                string corruption;
                // The release id shows the 2.0.0 state is back; the corruption text is not
                // checked.
                Assert.Equal("2.0.0", InstallState.Load(layout.InstalledStatePath, out corruption).ReleaseId);
            }
            finally
            {
                Support.DeleteQuietly(root);
            }
        }

        [Fact]
        public void PlannerKeepsAPlayableClientOnARefusedDowngradeAndStopsAnOldLauncher()
        {
            InstallState installed = new InstallState
            {
                Channel = Channel.Prod, ClientVersion = ReleaseVersion.Parse("2.0.0"), ReleaseId = "2.0.0",
                PackageSha256 = new string('1', 64), ExecutablePath = "Game.exe"
            };
            ReleaseVersion launcher = ReleaseVersion.Parse(ChannelSettings.LauncherVersion);

            // The installed 2.0.0 client is newer than the offered 1.9.0 and downgrade is off. The
            // plan refuses the release but keeps the installed client launchable with nothing to
            // download.
            UpdatePlan plan = UpdatePlanner.Plan(installed, null, Manifest("/p.zip", "1.9.0", "\"allowDowngrade\": false"), Channel.Prod, launcher, null);
            Assert.Equal(UpdateAction.BlockedDowngrade, plan.Action);
            Assert.True(plan.CanLaunch);
            Assert.False(plan.RequiresDownload);

            // 99.0.0 is expected to be above the compiled launcher version, which blocks
            // launching.
            plan = UpdatePlanner.Plan(installed, null, Manifest("/p.zip", "3.0.0", "\"minLauncherVersion\": \"99.0.0\""), Channel.Prod, launcher, null);
            Assert.Equal(UpdateAction.LauncherTooOld, plan.Action);
            Assert.False(plan.CanLaunch);

            // The same manifest without a launcher minimum is an ordinary update from 2.0.0 to
            // 3.0.0.
            plan = UpdatePlanner.Plan(installed, null, Manifest("/p.zip", "3.0.0", "\"allowDowngrade\": false"), Channel.Prod, launcher, null);
            Assert.Equal(UpdateAction.Update, plan.Action);
        }

        [Fact]
        public void AStartAfterAnUpdateStoppedPastPromotionRestoresThePreviousClient()
        {
            Support.ClearSite();
            string root = Support.NewDirectory();
            try
            {
                InstallLayout layout = new InstallLayout(root);
                UpdateSession session = new UpdateSession(layout, ChannelSettings.Resolve(root), new Downloader(), new LauncherLog(layout.LogPath));
                Support.Publish("client", Support.GameClient, "1.0.0");
                // First start: installs the published 1.0.0 client.
                Assert.True(session.CheckAndUpdate(null, CancellationToken.None));

                // Left as Apply leaves them when stopped after promoting: the previous client in
                // backup and its state copied, a partly promoted client/ and the journal.
                Directory.Move(layout.ClientDirectory, layout.BackupDirectory);
                File.Copy(layout.InstalledStatePath, layout.PreviousStatePath);
                Write(Path.Combine(layout.ClientDirectory, "stray.txt"), "partly promoted");
                Write(layout.TransactionPath, "{\"schemaVersion\": 1, \"stage\": \"CandidatePromoted\"}");
                Support.ClearSite();

                // The second start succeeds with the site cleared. The asserts below show that the
                // previous client came back from the backup and the stray file from the partial
                // promotion is gone. They also show that the backup and the journal were removed.
                Assert.True(session.CheckAndUpdate(null, CancellationToken.None));
                Assert.True(File.Exists(Path.Combine(layout.ClientDirectory, "GameClient.exe")));
                Assert.False(File.Exists(Path.Combine(layout.ClientDirectory, "stray.txt")));
                Assert.False(Directory.Exists(layout.BackupDirectory));
                Assert.False(File.Exists(layout.TransactionPath));
            }
            finally
            {
                Support.DeleteQuietly(root);
            }
        }

        [Fact]
        public void OfflineARecordedRequiredUpdateBlocksPlayUntilTheInstallReachesIt()
        {
            Support.ClearSite();
            string root = Support.NewDirectory();
            try
            {
                InstallLayout layout = new InstallLayout(root);
                ChannelSettings settings = ChannelSettings.Resolve(root);
                UpdateSession session = new UpdateSession(layout, settings, new Downloader(), new LauncherLog(layout.LogPath));
                SessionStatus last = null;

                Support.Publish("client", Support.GameClient, "1.0.0");
                Assert.True(session.CheckAndUpdate(delegate (SessionStatus s) { last = s; }, CancellationToken.None));

                // A required release whose package is gone: recorded before the download fails.
                Support.Publish("client", Support.GameClient, "2.0.0", "--required");
                // Removes the 2.0.0 package, so the download fails after the manifest marked the
                // release required.
                File.Delete(Path.Combine(Support.Site, "packages", "client-2.0.0.zip"));
                Assert.False(session.CheckAndUpdate(delegate (SessionStatus s) { last = s; }, CancellationToken.None));
                Assert.Equal(SessionPhase.Failed, last.Phase);
                // The requirement record outlives the failed download.
                Assert.True(File.Exists(layout.RequiredUpdatePath));

                // Without a manifest the session cannot learn anything new, so the recorded 2.0.0
                // requirement alone blocks play on 1.0.0.
                File.Delete(Support.ClientManifest);
                Assert.False(session.CheckAndUpdate(delegate (SessionStatus s) { last = s; }, CancellationToken.None));
                Assert.Equal(SessionPhase.Blocked, last.Phase);
                Assert.False(last.CanLaunch);
                Assert.Contains("2.0.0 is required", last.Message);

                // The requirement met by the installed client: the offline start plays it.
                Support.Publish("client", Support.GameClient, "1.0.0", "--required");
                // Replaces the record with one requiring 1.0.0, the installed version. An equal
                // version satisfies a requirement, so the next offline start becomes ready to
                // launch.
                RequiredUpdateState.FromManifest(UpdateManifest.Parse(File.ReadAllText(Support.ClientManifest),
                    Channel.Prod, settings.BuildPackagePolicy())).Save(layout.RequiredUpdatePath);
                File.Delete(Support.ClientManifest);
                Assert.True(session.CheckAndUpdate(delegate (SessionStatus s) { last = s; }, CancellationToken.None));
                Assert.Equal(SessionPhase.ReadyToLaunch, last.Phase);
                // The stub client appends to started.txt in its working folder. The file appearing
                // under the client directory shows the launch ran there.
                session.LaunchClient().WaitForExit();
                Assert.True(File.Exists(Path.Combine(layout.ClientDirectory, "started.txt")));
            }
            finally
            {
                Support.DeleteQuietly(root);
            }
        }
    }
}
