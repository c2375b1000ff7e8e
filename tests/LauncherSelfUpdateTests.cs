/*
 * Exercises the launcher's self-update in three stages: LauncherSelfUpdate.CheckAndApply deciding
 * on a published release and saving a plan, RecoverIfNeeded acting on a saved plan, and the
 * separate helper executable swapping the install's files as a plan directs. NewPlan builds a plan
 * over an install whose release files all read "previous", so a rollback shows up as that text
 * coming back. RunHelper stages the real build outputs plus a chosen candidate LanviRel.exe, saves
 * the plan and runs a copy of the helper, returning its exit code. The tests then check that exit
 * code, the files, the saved plan's state and the install record.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LanviRel.Updater;
using Xunit;

namespace LanviRel.Tests
{
    /// <summary>The launcher's self-update: the library's check and recovery, and the helper's swap.</summary>
    public class LauncherSelfUpdateTests
    {
        /// <summary>
        /// The three names a launcher release is made of, used to fake releases, to fill staging
        /// and to check the file count and contents after a swap.
        /// </summary>
        static readonly string[] ReleaseFiles = { "LanviRel.exe", "LanviRel.Updater.dll", "LanviRel.Updater.Helper.exe" };

        /// <summary>
        /// Each file gets distinct text and no real code, so only the names and presence of the
        /// files matter to the check that uses this release.
        /// </summary>
        static string FakeRelease()
        {
            string dir = Support.NewDirectory();
            foreach (string name in ReleaseFiles)
                File.WriteAllText(Path.Combine(dir, name), "release " + name);
            return dir;
        }

        [Fact]
        public void CheckAndApplyRefusesAnOlderReleaseAndStagesANewerOne()
        {
            Support.ClearSite();
            string root = Support.NewDirectory();
            string release = FakeRelease();
            try
            {
                InstallLayout layout = new InstallLayout(root);
                // Replacing HelperLauncher keeps any process from starting; it records the plan it
                // is handed and reports success, so the test can see whether a helper launch was
                // asked for.
                LauncherSelfUpdate update = new LauncherSelfUpdate(layout, ChannelSettings.Resolve(root), new Downloader(), null);
                LauncherUpdatePlan started = null;
                update.HelperLauncher = delegate (LauncherUpdatePlan plan, string path) { started = plan; return true; };

                // The same files are published first as 1.0.0 and then as 9.0.0, so the different
                // outcomes below turn on the published version alone.
                Support.Publish("launcher", release, "1.0.0");
                LauncherUpdateDecision decision = update.CheckAndApply(null, CancellationToken.None);
                Assert.Equal(LauncherUpdateAction.Refused, decision.Action);
                Assert.False(decision.RestartRequested);
                Assert.Null(started);

                Support.Publish("launcher", release, "9.0.0");
                decision = update.CheckAndApply(null, CancellationToken.None);
                Assert.Equal(LauncherUpdateAction.Update, decision.Action);
                Assert.True(decision.RestartRequested);
                // Reading the plan back from disk shows that it was saved as Prepared before a
                // restart was requested, and that its transaction id matches the one given to the
                // helper launcher.
                LauncherUpdatePlan saved = LauncherUpdatePlan.Load(layout.LauncherUpdatePlanPath);
                Assert.Equal(LauncherUpdateState.Prepared, saved.State);
                Assert.Equal("9.0.0", saved.LauncherVersion);
                Assert.Equal(started.TransactionId, saved.TransactionId);
                Assert.Equal(ReleaseFiles.Length, saved.Files.Count);
                Assert.True(File.Exists(Path.Combine(saved.StagingDirectory, "LanviRel.Updater.Helper.exe")));
            }
            finally
            {
                // Published releases are cleared in finally as well as at the start, so what this
                // test publishes cannot leak into other tests that read the site.
                Support.ClearSite();
                Support.DeleteQuietly(root);
                Support.DeleteQuietly(release);
            }
        }

        [Fact]
        public void RecoverIfNeededProvesTheTargetsStartAndDropsAPreparedPlan()
        {
            string root = Support.NewDirectory();
            try
            {
                InstallLayout layout = new InstallLayout(root);
                ChannelSettings settings = ChannelSettings.Resolve(root);
                // The running build's own version makes the plan's target the current launcher, so
                // the Applied case stands for a candidate that has already started.
                LauncherUpdatePlan plan = NewPlan(layout, ChannelSettings.LauncherVersion);
                plan.State = LauncherUpdateState.Applied;
                plan.Save(layout.LauncherUpdatePlanPath);
                // With an Applied plan, RecoverIfNeeded writes the startup marker at
                // plan.MarkerPath, the file a started target uses to prove its start.
                LauncherSelfUpdate.RecoverIfNeeded(layout, settings, null);
                Assert.True(File.Exists(plan.MarkerPath));

                // A plan still Prepared means no swap has begun; RecoverIfNeeded removes both the
                // plan file and the staging directory instead of carrying it out.
                plan.State = LauncherUpdateState.Prepared;
                plan.Save(layout.LauncherUpdatePlanPath);
                LauncherSelfUpdate.RecoverIfNeeded(layout, settings, null);
                Assert.False(File.Exists(layout.LauncherUpdatePlanPath));
                Assert.False(Directory.Exists(layout.LauncherStagingDirectory));
            }
            finally
            {
                Support.DeleteQuietly(root);
            }
        }

        /// <summary>A plan as LauncherSelfUpdate writes it, over an install whose files say "previous".</summary>
        static LauncherUpdatePlan NewPlan(InstallLayout layout, string version)
        {
            // Staging is created empty here and filled by RunHelper; the install files read
            // "previous" so the rollback tests can tell old files from new ones.
            Directory.CreateDirectory(layout.LauncherStagingDirectory);
            foreach (string name in ReleaseFiles)
                File.WriteAllText(Path.Combine(layout.RootDirectory, name), "previous");
            // The transaction id also names the startup marker through StartupMarker.PathFor, so
            // each plan looks for its own marker; PreviousVersion is what the install record must
            // show after a rollback.
            return new LauncherUpdatePlan
            {
                TransactionId = version + "-test",
                State = LauncherUpdateState.Prepared,
                LauncherVersion = version,
                ReleaseId = version,
                InstallRoot = layout.RootDirectory,
                StagingDirectory = layout.LauncherStagingDirectory,
                BackupDirectory = layout.LauncherBackupDirectory,
                MarkerPath = StartupMarker.PathFor(layout, version + "-test"),
                Files = new List<string>(ReleaseFiles),
                PreviousVersion = "1.0.0",
                PreviousFiles = new List<string>(ReleaseFiles)
            };
        }

        /// <summary>Stages a candidate, saves the plan and runs the helper from a scratch folder.</summary>
        static int RunHelper(InstallLayout layout, LauncherUpdatePlan plan, string candidateExe)
        {
            // The build outputs are staged first and the candidate is copied over LanviRel.exe
            // afterwards; in the other order the loop would overwrite the candidate with the real
            // launcher.
            foreach (string name in ReleaseFiles)
                File.Copy(Path.Combine(Support.Build, name), Path.Combine(layout.LauncherStagingDirectory, name), true);
            File.Copy(candidateExe, Path.Combine(layout.LauncherStagingDirectory, "LanviRel.exe"), true);
            plan.Save(layout.LauncherUpdatePlanPath);

            // The helper runs from a scratch copy rather than from the install root, so it is not
            // running from the file it must replace there.
            string scratch = Support.NewDirectory();
            string helper = Path.Combine(scratch, "LanviRel.Updater.Helper.exe");
            File.Copy(Path.Combine(Support.Build, "LanviRel.Updater.Helper.exe"), helper);
            string output;
            // The plan path is the helper's only argument, and its console output is discarded.
            int code = Support.Run(helper, out output, layout.LauncherUpdatePlanPath);
            Support.DeleteQuietly(scratch);
            return code;
        }

        [Fact]
        public void HelperCommitsACandidateThatProvesItsStart()
        {
            Support.ClearSite();
            InstallLayout layout = new InstallLayout(Support.NewDirectory());
            try
            {
                // The real launcher is the candidate and the plan carries its own version, so it
                // can prove its start; exit 0 then means commit: build files in place, record
                // updated, plan and backup removed.
                LauncherUpdatePlan plan = NewPlan(layout, ChannelSettings.LauncherVersion);
                Assert.Equal(0, RunHelper(layout, plan, Path.Combine(Support.Build, "LanviRel.exe")));
                foreach (string name in ReleaseFiles)
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Support.Build, name)), File.ReadAllBytes(Path.Combine(layout.RootDirectory, name)));
                Assert.Equal(ChannelSettings.LauncherVersion, LauncherInstallRecord.LoadOrBaseline(layout.LauncherInstalledStatePath, null).Version);
                Assert.False(File.Exists(layout.LauncherUpdatePlanPath));
                Assert.False(Directory.Exists(layout.LauncherBackupDirectory));
            }
            finally
            {
                Support.DeleteQuietly(layout.RootDirectory);
            }
        }

        [Fact]
        public void HelperRollsBackACandidateThatNeverProvesItsStart()
        {
            InstallLayout layout = new InstallLayout(Support.NewDirectory());
            try
            {
                // The game client as candidate never proves a launcher start, so the helper exits
                // 3, restores the "previous" files, marks the plan RolledBack and sets the record
                // back to PreviousVersion 1.0.0.
                LauncherUpdatePlan plan = NewPlan(layout, "9.0.0");
                Assert.Equal(3, RunHelper(layout, plan, Path.Combine(Support.GameClient, "GameClient.exe")));
                foreach (string name in ReleaseFiles)
                    Assert.Equal("previous", File.ReadAllText(Path.Combine(layout.RootDirectory, name)));
                Assert.Equal(LauncherUpdateState.RolledBack, LauncherUpdatePlan.Load(layout.LauncherUpdatePlanPath).State);
                Assert.Equal("1.0.0", LauncherInstallRecord.LoadOrBaseline(layout.LauncherInstalledStatePath, null).Version);

                // A backup that fails, with no previous file list: files never backed up stay.
                Directory.Delete(layout.LauncherBackupDirectory, true);
                // A plain file where the backup folder should be makes the backup fail, and
                // clearing PreviousFiles leaves nothing listed to restore; the install files must
                // still read "previous", so files never backed up are left in place.
                File.WriteAllText(layout.LauncherBackupDirectory, "not a folder");
                plan = NewPlan(layout, "9.0.0");
                plan.PreviousFiles.Clear();
                Assert.Equal(3, RunHelper(layout, plan, Path.Combine(Support.GameClient, "GameClient.exe")));
                foreach (string name in ReleaseFiles)
                    Assert.Equal("previous", File.ReadAllText(Path.Combine(layout.RootDirectory, name)));

                // A record that cannot be written back: the failed rollback is not reported as done.
                File.Delete(layout.LauncherInstalledStatePath);
                // A directory at the record's path makes writing the record fail; the helper then
                // exits 4 and leaves the plan at Applying, so an unfinished rollback is not
                // reported as RolledBack.
                Directory.CreateDirectory(layout.LauncherInstalledStatePath);
                Assert.Equal(4, RunHelper(layout, NewPlan(layout, "9.0.0"), Path.Combine(Support.GameClient, "GameClient.exe")));
                Assert.Equal(LauncherUpdateState.Applying, LauncherUpdatePlan.Load(layout.LauncherUpdatePlanPath).State);
            }
            finally
            {
                Support.DeleteQuietly(layout.RootDirectory);
            }
        }

        [Fact]
        public void HelperRefusesABadPlanUntouched()
        {
            InstallLayout layout = new InstallLayout(Support.NewDirectory());
            try
            {
                LauncherUpdatePlan plan = NewPlan(layout, "9.0.0");
                // A staging path that is not the layout's staging directory makes the helper
                // refuse with exit 2 before touching anything: the launcher still reads "previous"
                // and the plan stays Prepared.
                plan.StagingDirectory = Path.Combine(layout.RootDirectory, "workshop");
                Directory.CreateDirectory(plan.StagingDirectory);
                Assert.Equal(2, RunHelper(layout, plan, Path.Combine(Support.Build, "LanviRel.exe")));
                Assert.Equal("previous", File.ReadAllText(Path.Combine(layout.RootDirectory, "LanviRel.exe")));
                Assert.Equal(LauncherUpdateState.Prepared, LauncherUpdatePlan.Load(layout.LauncherUpdatePlanPath).State);

                // A plan file that is not valid JSON also yields exit 2; the helper runs straight
                // from the build folder here, since no swap is expected.
                File.WriteAllText(layout.LauncherUpdatePlanPath, "{ not json");
                string output;
                Assert.Equal(2, Support.Run(Path.Combine(Support.Build, "LanviRel.Updater.Helper.exe"), out output, layout.LauncherUpdatePlanPath));
            }
            finally
            {
                Support.DeleteQuietly(layout.RootDirectory);
            }
        }
    }
}
