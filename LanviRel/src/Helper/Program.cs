using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using LanviRel.Updater;

namespace LanviRel.Helper
{
    /// <summary>
    /// The launcher replacement helper.
    ///
    /// Invocation is exactly:  LanviRel.Updater.Helper.exe "&lt;plan file&gt;"
    /// Exit 0 = the launcher is now on the new version AND has proven it starts;
    /// exit 2 = refused before touching anything;
    /// exit 3 = the swap failed and was rolled back to the previous launcher;
    /// exit 4 = the swap failed and so did the rollback.
    /// </summary>
    static class Program
    {
        const int ExitOk = 0;
        const int ExitRefused = 2;
        const int ExitRolledBack = 3;
        const int ExitRollbackFailed = 4;

        /// <summary>The launcher is expected to exit on its own when asked.</summary>
        const int MainExitTimeoutSeconds = 60;

        static StreamWriter _log;

        static int Main(string[] args)
        {
            try
            {
                if (args.Length != 1)
                    return ExitRefused;

                string planPath = args[0];
                var plan = LauncherUpdatePlan.Load(planPath);
                // The log is not open yet, so a bad argument count or a plan that will not load
                // exits without any log entry.
                if (plan == null)
                    return ExitRefused;

                OpenLog(plan);
                Log("helper started for " + plan.TransactionId + " (state " + plan.State + ")");

                string reason;
                if (!PlanLooksSane(plan, out reason))
                {
                    Log("REFUSED: " + reason);
                    return ExitRefused;
                }

                // The wait comes after the plan checks and before Apply, so a refusal at either
                // gate leaves the install untouched.
                if (!WaitForMainToExit(plan))
                {
                    Log("REFUSED: the launcher process did not exit; nothing was touched");
                    return ExitRefused;
                }

                return Apply(plan, planPath);
            }
            catch (Exception ex)
            {
                // Any unexpected exception exits as Refused, even one thrown after files were
                // changed, because rollback runs only inside Apply.
                Log("FATAL: " + ex);
                return ExitRefused;
            }
            finally
            {
                if (_log != null)
                {
                    _log.Flush();
                    _log.Dispose();
                }
            }
        }

        // ---------------------------------------------------------------- gates

        static bool PlanLooksSane(LauncherUpdatePlan plan, out string reason)
        {
            reason = null;

            if (string.IsNullOrEmpty(plan.InstallRoot) || !Directory.Exists(plan.InstallRoot))
            {
                reason = "the install root does not exist";
                return false;
            }
            if (string.IsNullOrEmpty(plan.StagingDirectory) || !Directory.Exists(plan.StagingDirectory))
            {
                reason = "the staged candidate is gone";
                return false;
            }

            // The staging area must sit under the installation work directory.
            string root = Path.GetFullPath(plan.InstallRoot);
            string staging = Path.GetFullPath(plan.StagingDirectory);
            string work = Path.Combine(root, "work");
            // The separator is appended so that a sibling such as "workshop" cannot pass as lying
            // under "work"; the staging directory itself, equal to work, is refused too.
            if (!staging.StartsWith(work + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                reason = "the staging directory is outside the installation work area";
                return false;
            }

            // The marker is deleted and later polled, so it is confined to the state directory
            // before anything reads or removes it.
            string marker = Path.GetFullPath(plan.MarkerPath);
            string state = Path.Combine(root, "state");
            if (!marker.StartsWith(state + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                reason = "the marker path is outside the installation state directory";
                return false;
            }

            if (plan.Files.Count == 0)
            {
                reason = "the plan names no files";
                return false;
            }

            foreach (string name in plan.Files)
            {
                string why;
                if (!LauncherOwnership.IsOwnableFileName(name, out why))
                {
                    reason = "'" + name + "': " + why;
                    return false;
                }
                if (!File.Exists(Path.Combine(staging, name)))
                {
                    reason = "'" + name + "' is missing from the staged candidate";
                    return false;
                }
            }

            foreach (string name in plan.ObsoleteFiles)
            {
                string why;
                if (!LauncherOwnership.IsOwnableFileName(name, out why))
                {
                    reason = "obsolete entry '" + name + "': " + why;
                    return false;
                }
            }

            // The executable has to be in the file list, because StartAndVerify and RollBack both
            // start it by this name.
            bool hasExe = false;
            foreach (string name in plan.Files)
                if (string.Equals(name, "LanviRel.exe", StringComparison.OrdinalIgnoreCase))
                    hasExe = true;
            if (!hasExe)
            {
                reason = "the candidate does not contain LanviRel.exe";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wait for the launcher that asked for the update to let go of its files.
        /// A process that is already gone satisfies this.
        /// </summary>
        static bool WaitForMainToExit(LauncherUpdatePlan plan)
        {
            // A pid of zero or less means there is no launcher to wait for.
            if (plan.MainProcessId <= 0)
                return true;

            try
            {
                using (Process proc = Process.GetProcessById(plan.MainProcessId))
                {
                    Log("waiting for launcher pid " + plan.MainProcessId + " to exit");
                    // A false result means the launcher is still running after 60 seconds, and the
                    // caller refuses the update.
                    return proc.WaitForExit(MainExitTimeoutSeconds * 1000);
                }
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no such process is running.
                return true; // already gone
            }
            catch (InvalidOperationException)
            {
                // The process exited between being looked up and being waited on.
                return true; // raced with exit
            }
        }

        // ---------------------------------------------------------------- swap

        static int Apply(LauncherUpdatePlan plan, string planPath)
        {
            string root = Path.GetFullPath(plan.InstallRoot);
            string staging = Path.GetFullPath(plan.StagingDirectory);
            string backup = Path.GetFullPath(plan.BackupDirectory);

            // The plan is saved as Applying before any file changes, so a crash from here on is
            // visible in the plan file.
            plan.State = LauncherUpdateState.Applying;
            plan.Save(planPath);

            var replaced = new List<string>();
            var removed = new List<string>();

            try
            {
                Directory.CreateDirectory(backup);

                // Save the previous files first.  This is the complete rollback
                // set, and it happens before the first byte of the running
                // launcher is touched.
                foreach (string name in Union(plan.Files, plan.ObsoleteFiles))
                {
                    // Only files that exist are backed up, so the backup holds exactly the
                    // previous copies of the names being replaced or removed; a name with no
                    // backup is one the previous launcher did not have.
                    string live = Path.Combine(root, name);
                    if (File.Exists(live))
                        File.Copy(live, Path.Combine(backup, name), overwrite: true);
                }

                foreach (string name in plan.Files)
                {
                    // Every name was checked against the staging directory, so a copy fails here
                    // only on an I/O error, and that failure goes to rollback with the files
                    // already copied; the name is listed first, so rollback also clears a partial copy.
                    replaced.Add(name);
                    File.Copy(Path.Combine(staging, name), Path.Combine(root, name), overwrite: true);
                }

                foreach (string name in plan.ObsoleteFiles)
                {
                    string live = Path.Combine(root, name);
                    if (File.Exists(live))
                    {
                        File.Delete(live);
                        removed.Add(name);
                    }
                }

                // The ownership record lands only after the files do, so a
                // record that exists always describes files that exist.
                var record = new LauncherInstallRecord
                {
                    Version = plan.LauncherVersion,
                    ReleaseId = plan.ReleaseId,
                    Files = plan.Files
                };
                // The record is written only after every copy and delete has succeeded.
                record.Save(Path.Combine(root, "state", "launcher-installed.json"));

                plan.State = LauncherUpdateState.Applied;
                plan.Save(planPath);
                Log("applied: " + replaced.Count + " replaced, " + removed.Count + " removed");
            }
            catch (Exception ex)
            {
                Log("apply failed: " + ex.Message);
                return RollBack(plan, planPath, backup, root, replaced) ? ExitRolledBack : ExitRollbackFailed;
            }

            if (!StartAndVerify(plan))
            {
                Log("the new launcher did not prove it started; rolling back");
                return RollBack(plan, planPath, backup, root, replaced) ? ExitRolledBack : ExitRollbackFailed;
            }

            plan.State = LauncherUpdateState.Verified;
            plan.Save(planPath);

            // Cleanup happens only after the Verified state is saved; a failed delete is ignored
            // and does not change the exit code.
            DeleteDirectoryQuietly(backup);
            DeleteDirectoryQuietly(staging);
            DeleteFileQuietly(planPath);
            // The marker is removed so the next transaction cannot mistake it for its own proof.
            DeleteFileQuietly(plan.MarkerPath);

            Log("committed " + plan.LauncherVersion);
            return ExitOk;
        }

        /// <summary>
        /// Start the newly installed launcher and wait for its startup acknowledgement.
        /// The environment variable names the transaction, so a process that inherited
        /// it cannot be confused with an unrelated launcher already running.
        /// </summary>
        static bool StartAndVerify(LauncherUpdatePlan plan)
        {
            string exe = Path.Combine(Path.GetFullPath(plan.InstallRoot), "LanviRel.exe");

            // A stale marker from an earlier transaction must not turn a launcher
            // that crashed before it finished booting into an apparent success.
            DeleteFileQuietly(plan.MarkerPath);

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetFullPath(plan.InstallRoot),
                UseShellExecute = false
            };
            // The transaction id goes only to the child process's environment and leaves the
            // helper's own environment unchanged.
            startInfo.EnvironmentVariables["LANVIREL_LAUNCHER_UPDATE_TX"] = plan.TransactionId;

            Process started;
            try
            {
                started = Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Log("could not start the new launcher: " + ex.Message);
                return false;
            }

            // Process.Start can return null and start nothing; this counts as a failed start.
            if (started == null)
                return false;

            // The poll runs every 200 ms until the deadline, so a 30 second timeout gives about
            // 150 checks for the marker.
            int timeout = plan.EffectiveStartupProofTimeoutSeconds;
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeout);

            while (DateTime.UtcNow < deadline)
            {
                if (File.Exists(plan.MarkerPath))
                {
                    Log("startup proof observed");
                    return true;
                }

                // The marker is checked again after HasExited, because a launcher that wrote the
                // marker and then exited between the two checks still counts as started.
                if (started.HasExited && !File.Exists(plan.MarkerPath))
                {
                    Log("the new launcher exited with code " + started.ExitCode + " before proving startup");
                    return false;
                }

                Thread.Sleep(200);
            }

            Log("timed out after " + timeout + "s waiting for the startup proof");
            try
            {
                // A launcher that is still running but has not proven itself is killed, and its
                // exit awaited, so the rollback copy does not fight it over its own files.
                if (!started.HasExited)
                {
                    started.Kill();
                    started.WaitForExit();
                }
            }
            catch (Exception) { /* best effort */ }

            return false;
        }

        /// <summary>
        /// Put the previous launcher back in place and start it.  The transaction
        /// is marked RolledBack only once the previous files are actually restored;
        /// false when the rollback failed.
        /// </summary>
        static bool RollBack(LauncherUpdatePlan plan, string planPath, string backup, string root, List<string> replaced)
        {
            try
            {
                if (Directory.Exists(backup))
                {
                    // Backup entries that fail the ownership check are skipped, so the restore
                    // only ever writes names that the plan rules allow.
                    foreach (string file in Directory.GetFiles(backup))
                    {
                        string name = Path.GetFileName(file);
                        string why;
                        if (!LauncherOwnership.IsOwnableFileName(name, out why))
                            continue;
                        File.Copy(file, Path.Combine(root, name), overwrite: true);
                    }
                }

                // A file the candidate added, that the previous launcher never had
                // and that has no backup, is removed.  Only files that Apply replaced
                // are ever deleted here.
                foreach (string name in replaced)
                {
                    // A name the previous version owned is kept even without a backup; only names
                    // that are new to the candidate and that have no backup copy are deleted.
                    bool wasOwned = false;
                    foreach (string previous in plan.PreviousFiles)
                        if (string.Equals(previous, name, StringComparison.OrdinalIgnoreCase))
                            wasOwned = true;
                    if (wasOwned)
                        continue;
                    if (File.Exists(Path.Combine(backup, name)))
                        continue;
                    DeleteFileQuietly(Path.Combine(root, name));
                }

                // With no previous version there is nothing to describe, so the record written by
                // Apply, if any, is removed and the previous release's own baseline stands.
                if (!string.IsNullOrEmpty(plan.PreviousVersion))
                {
                    var record = new LauncherInstallRecord
                    {
                        Version = plan.PreviousVersion,
                        ReleaseId = string.IsNullOrEmpty(plan.PreviousReleaseId) ? null : plan.PreviousReleaseId,
                        Files = plan.PreviousFiles
                    };
                    record.Save(Path.Combine(root, "state", "launcher-installed.json"));
                }
                else if (File.Exists(Path.Combine(root, "state", "launcher-installed.json")))
                {
                    File.Delete(Path.Combine(root, "state", "launcher-installed.json"));
                }

                // RolledBack is saved only after the restore loop and the record write succeed; an
                // exception before this point leaves the plan in Applying or Applied.
                plan.State = LauncherUpdateState.RolledBack;
                plan.Save(planPath);
                Log("rolled back to " + plan.PreviousVersion);

                // Only staging is deleted after a rollback; the backup directory stays as a copy
                // of the previous files.
                DeleteDirectoryQuietly(plan.StagingDirectory);
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.Combine(root, "LanviRel.exe"),
                        WorkingDirectory = root,
                        UseShellExecute = false
                    });
                }
                catch (Exception) { }
                return true;
            }
            catch (Exception ex)
            {
                Log("ROLLBACK FAILED: " + ex);
                return false;
            }
        }

        // ---------------------------------------------------------------- utils

        static IEnumerable<string> Union(IEnumerable<string> first, IEnumerable<string> second)
        {
            var result = new List<string>();
            foreach (string name in first)
                if (!result.Exists(delegate (string n) { return string.Equals(n, name, StringComparison.OrdinalIgnoreCase); }))
                    result.Add(name);
            foreach (string name in second)
                if (!result.Exists(delegate (string n) { return string.Equals(n, name, StringComparison.OrdinalIgnoreCase); }))
                    result.Add(name);
            return result;
        }

        static void OpenLog(LauncherUpdatePlan plan)
        {
            try
            {
                string path = Path.Combine(Path.GetFullPath(plan.InstallRoot),
                    "state", "launcher-update.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The writer appends with AutoFlush on, so each entry is on disk even if the
                // process is killed.
                _log = new StreamWriter(path, append: true, encoding: new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch (Exception)
            {
                _log = null; // a missing log must not stop the update
            }
        }

        static void Log(string message)
        {
            if (_log == null)
                return;
            try
            {
                // Timestamps are UTC in the invariant culture, so they read the same on any
                // machine.
                _log.WriteLine(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
                    + "  " + message);
            }
            catch (IOException) { }
        }

        static void DeleteFileQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception) { }
        }

        static void DeleteDirectoryQuietly(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
            }
            catch (Exception) { }
        }
    }
}
