/*
 * Runs one launcher session against an installation layout and reports every step through a status
 * callback. CheckAndUpdate first recovers any interrupted transaction, then loads the installed
 * state, fetches and parses the channel manifest and asks UpdatePlanner for a plan. Next it
 * records or clears the required-update marker, then either reports the plan or downloads and
 * applies the package and plans again. When the manifest cannot be fetched or parsed, the fallback
 * decides from the local state and the recorded requirement. CurrentState and LastPlan are shared
 * with the caller, and LaunchClient depends on CurrentState having been set by CheckAndUpdate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace LanviRel.Updater
{
    /// <summary>Coarse progress / status reported to whatever UI is attached.</summary>
    public enum SessionPhase
    {
        Starting,
        Recovering,
        CheckingForUpdates,
        Downloading,
        Verifying,
        Applying,
        ReadyToLaunch,
        /// <summary>
        /// Reported for cancellation, for a recorded requirement that blocks offline, and for plans
        /// that need no download but cannot launch.
        /// </summary>
        Blocked,
        Failed,
    }

    /// <summary>
    /// A new instance is built for each report, so a receiver may keep the ones it is given.
    /// </summary>
    public sealed class SessionStatus
    {
        public SessionPhase Phase { get; set; }
        public string Message { get; set; }
        /// <summary>0..100 while <see cref="Phase"/> is transferring; null otherwise.</summary>
        public int? PercentComplete { get; set; }
        /// <summary>True once a client is installed and the play screen may enable Play.</summary>
        public bool CanLaunch { get; set; }
    }

    /// <summary>
    /// One launcher session: recover a crashed transaction, plan, update,
    /// launch. The UI is a thin shell over this, so the whole update story is
    /// testable without creating a window.
    /// </summary>
    public sealed class UpdateSession
    {
        private readonly InstallLayout _layout;
        private readonly ChannelSettings _settings;
        private readonly Downloader _downloader;
        private readonly LauncherLog _log;

        public UpdateSession(InstallLayout layout, ChannelSettings settings, Downloader downloader, LauncherLog log)
        {
            _layout = layout;
            _settings = settings;
            // A null downloader falls back to a default one. A null log is allowed, because Log
            // checks for it.
            _downloader = downloader ?? new Downloader();
            _log = log;
        }

        /// <summary>The plan from the last <see cref="CheckAndUpdate"/> call.</summary>
        public UpdatePlan LastPlan { get; private set; }

        /// <summary>The installation state, also after a downgrade-decline.</summary>
        public InstallState CurrentState { get; private set; }

        /// <summary>
        /// Checks the channel and installs an update if one is needed. Never
        /// throws: every failure becomes a <see cref="SessionPhase.Failed"/>
        /// or <see cref="SessionPhase.Blocked"/> report, so the player is told
        /// what happened.
        /// </summary>
        /// <returns>True when the client may be launched now.</returns>
        public bool CheckAndUpdate(Action<SessionStatus> report, CancellationToken cancellation)
        {
            // A no-op callback replaces null, so no later report needs a null check.
            if (report == null) report = delegate(SessionStatus status) { };

            try
            {
                _layout.EnsureDirectories();
                Log("--- launcher " + ChannelSettings.LauncherVersion + " starting, channel=" +
                    Channels.ToWire(_settings.Channel) + ", root=" + _layout.RootDirectory);
                Log("manifest url: " + _settings.ManifestUrl +
                    (_settings.OverrideSource != null ? " (from " + _settings.OverrideSource + ")" : ""));

                Report(report, SessionPhase.Recovering, "Checking installation...");
                UpdateTransaction transaction = new UpdateTransaction(_layout, Log);
                // Recovery runs before the state is loaded, because a rollback rewrites the
                // installed-state file. Loading first would read the interrupted update's state.
                RecoveryOutcome recovery = transaction.RecoverIfNeeded();
                if (recovery == RecoveryOutcome.RolledBack)
                {
                    Log("A previous update was interrupted and has been rolled back.");
                }

                string stateCorruption;
                // When the record is unusable, this returns the reason in stateCorruption, which
                // the planner puts into its fresh-install message.
                CurrentState = InstallState.Load(_layout.InstalledStatePath, out stateCorruption);
                if (stateCorruption != null)
                {
                    Log("installed.json unusable: " + stateCorruption);
                }

                Report(report, SessionPhase.CheckingForUpdates, "Checking for updates...");
                UpdateManifest manifest;
                UpdatePlan plan;
                try
                {
                    // Only download and manifest errors take the offline path. Other exceptions
                    // reach the general catch and are reported as Failed.
                    string manifestText = _downloader.FetchText(_settings.ManifestUrl);
                    manifest = UpdateManifest.Parse(manifestText, _settings.Channel, _settings.BuildPackagePolicy());
                }
                catch (Exception ex) when (ex is DownloadException || ex is ManifestException)
                {
                    // No remote decision this session; play never gets past a
                    // recorded required update the installation has not reached.
                    return HandleUpdateCheckFailure(report, ex);
                }

                Log("offered release: " + manifest.ReleaseId + " (client " + manifest.ClientVersion +
                    ", sha256 " + manifest.PackageSha256.Substring(0, 12) + "...)");

                plan = UpdatePlanner.Plan(CurrentState, stateCorruption, manifest,
                    _settings.Channel, _settings.LauncherReleaseVersion, _layout);
                LastPlan = plan;
                Log("plan: " + plan.Action + " -- " + plan.Reason);

                // The requirement is recorded before any download, so a failed or interrupted
                // download still blocks play at the next offline start.
                RecordOrClearRequirement(manifest, plan);

                // Plans that need no download end here. UpToDate reports ReadyToLaunch,
                // LauncherTooOld reports Blocked, and BlockedDowngrade reports either one
                // depending on whether the installed executable is present.
                if (!plan.RequiresDownload)
                {
                    report(new SessionStatus
                    {
                        Phase = plan.CanLaunch ? SessionPhase.ReadyToLaunch : SessionPhase.Blocked,
                        Message = plan.Reason,
                        CanLaunch = plan.CanLaunch,
                        PercentComplete = plan.CanLaunch ? (int?)100 : null,
                    });
                    return plan.CanLaunch;
                }

                return RunUpdate(report, manifest, plan, transaction, cancellation);
            }
            catch (OperationCanceledException)
            {
                Report(report, SessionPhase.Blocked, "Update cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                Log("unexpected failure: " + ex);
                Report(report, SessionPhase.Failed, "Update failed: " + ex.Message);
                return false;
            }
        }

        private bool RunUpdate(Action<SessionStatus> report, UpdateManifest manifest, UpdatePlan plan,
            UpdateTransaction transaction, CancellationToken cancellation)
        {
            // The package file is named after the release id inside the download directory, and
            // the finally block deletes it.
            string packagePath = Path.Combine(_layout.DownloadDirectory,
                "lanvirel-client-" + manifest.ReleaseId + ".zip");

            try
            {
                Report(report, SessionPhase.Downloading, plan.Reason, 0);

                _downloader.FetchPackage(
                    manifest.PackageUrl,
                    packagePath,
                    manifest.PackageSizeBytes,
                    manifest.PackageSha256,
                    delegate(long received, long expected)
                    {
                        // Maps the download onto 0-90. For 50 of 200 bytes received, 50*90/200 =
                        // 22. Multiplying before dividing keeps the precision, and an unknown
                        // total of 0 reports 0.
                        int percent = expected > 0 ? (int)((received * 90) / expected) : 0;
                        Report(report, SessionPhase.Downloading,
                            "Downloading LanviRel " + manifest.ClientVersion + "...", percent);
                    },
                    cancellation);

                // The expected size and digest were passed to FetchPackage, and this line runs
                // only if it returned without throwing.
                Report(report, SessionPhase.Verifying, "Verifying download...", 90);
                Log("package verified: sha256 " + manifest.PackageSha256);

                Report(report, SessionPhase.Applying, "Installing update...", 92);
                transaction.Apply(packagePath, manifest, delegate(int done, int total)
                {
                    // Maps extraction onto 92-100. For 3 of 12 entries done, 92 + 24/12 = 94. A
                    // total of 0 stays at 92.
                    int percent = total > 0 ? 92 + (done * 8) / total : 92;
                    Report(report, SessionPhase.Applying, "Installing update...", percent);
                });

                string stateCorruption;
                CurrentState = InstallState.Load(_layout.InstalledStatePath, out stateCorruption);
                // Planning again against the freshly saved state is the post-install check. Only
                // UpToDate passes, which requires a matching release id and digest and an
                // executable that exists.
                UpdatePlan after = UpdatePlanner.Plan(CurrentState, stateCorruption, manifest,
                    _settings.Channel, _settings.LauncherReleaseVersion, _layout);
                LastPlan = after;
                if (after.Action != UpdateAction.UpToDate)
                {
                    // Caught before Play ever enables.
                    Log("post-install verification failed: " + after.Action + " -- " + after.Reason);
                    Report(report, SessionPhase.Failed,
                        "The update finished but could not be verified. Please restart the launcher.");
                    return false;
                }

                // The system is current again, so any remembered requirement
                // is now either met (the state file agrees) or superseded.
                RequiredUpdateState.Clear(_layout.RequiredUpdatePath);

                Log("update complete: " + manifest.ReleaseId);
                Report(report, SessionPhase.ReadyToLaunch, "LanviRel " + manifest.ClientVersion + " is ready.", 100, true);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that CheckAndUpdate reports cancellation. The filter below does not
                // match it, and the finally block still runs.
                throw;
            }
            catch (Exception ex) when (ex is DownloadException || ex is PackageIntegrityException ||
                ex is ArchiveException || ex is UpdateApplyException || ex is UnsafePathException || ex is IOException)
            {
                // An interrupted transaction is recovered at the next start.
                Log("update failed: " + ex.Message);
                // The exception types listed above are reported here. Any other type propagates to
                // CheckAndUpdate's general catch.
                Report(report, SessionPhase.Failed, "Update failed: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so no downloaded package is
                // left behind.
                FileSystemOperations.DeleteFileIfExists(packagePath);
            }
        }

        private void RecordOrClearRequirement(UpdateManifest manifest, UpdatePlan plan)
        {
            // A requirement is saved only when the plan downloads and the manifest marks it
            // required. Any other reachable manifest clears an existing marker, so a later
            // optional or up-to-date manifest lifts an earlier block.
            if (plan.RequiresDownload && manifest.Required)
            {
                RequiredUpdateState.FromManifest(manifest).Save(_layout.RequiredUpdatePath);
                Log("recorded required update: " + manifest.ReleaseId + " (client " + manifest.ClientVersion + ")");
            }
            else if (File.Exists(_layout.RequiredUpdatePath))
            {
                RequiredUpdateState.Clear(_layout.RequiredUpdatePath);
                Log("cleared the recorded required update: superseded by the current manifest");
            }
        }

        /// <summary>
        /// The update service could not be consulted. A remembered required
        /// update with no matching installation blocks; otherwise the installed
        /// client may still be started, because never being able to play after
        /// an outage is worse than possibly missing a patch.
        /// </summary>
        private bool HandleUpdateCheckFailure(Action<SessionStatus> report, Exception ex)
        {
            Log("update check failed: " + ex.Message);

            string stateCorruption;
            // The state is loaded again here, and CurrentState is updated so that LaunchClient
            // uses this result.
            InstallState installed = InstallState.Load(_layout.InstalledStatePath, out stateCorruption);
            CurrentState = installed;

            // Launchable means a state for this launcher's channel whose executable resolves
            // inside the layout and exists on disk.
            bool installedIsLaunchable = installed != null &&
                installed.Channel == _settings.Channel &&
                UpdatePlanner.DescribeExecutableProblem(_layout, installed.ExecutablePath) == null;

            RequiredUpdateState pending = RequiredUpdateState.Load(_layout.RequiredUpdatePath, _settings.Channel);
            // A pending requirement that the installation does not meet blocks play even if the
            // installed client could start.
            if (pending != null && !pending.IsSatisfiedBy(installed))
            {
                Log("blocked offline: " + pending.Describe());
                LastPlan = new UpdatePlan
                {
                    Action = UpdateAction.Update,
                    CanLaunch = false,
                    Reason = pending.Describe(),
                };
                // An unreadable requirement record gets a generic message, because it has no
                // version to name.
                Report(report, SessionPhase.Blocked,
                    pending.IsUnreadable
                        ? "A required update is pending and the update service cannot be reached."
                        : "LanviRel " + pending.ClientVersion + " is required, and the update service cannot be reached. Please try again later.");
                return false;
            }

            if (installedIsLaunchable)
            {
                LastPlan = new UpdatePlan
                {
                    Action = UpdateAction.UpToDate,
                    CanLaunch = true,
                    Reason = "Could not check for updates. Playing the installed version.",
                };
                Report(report, SessionPhase.ReadyToLaunch,
                    "Could not check for updates -- starting LanviRel " + installed.ClientVersion + ".", 100, true);
                return true;
            }

            // Nothing can be launched and nothing blocks, so the session fails and the plan
            // records a fresh install as the next need.
            LastPlan = new UpdatePlan
            {
                Action = UpdateAction.FreshInstall,
                CanLaunch = false,
                Reason = ex.Message,
            };
            Report(report, SessionPhase.Failed, "Could not reach the update service: " + ex.Message);
            return false;
        }

        /// <summary>
        /// Starts the installed client executable, with the client directory
        /// as its working directory.
        /// </summary>
        public Process LaunchClient()
        {
            // CurrentState is set by CheckAndUpdate, so a call before it has run throws here.
            if (CurrentState == null)
            {
                throw new InvalidOperationException("No client is installed.");
            }
            // Can throw UnsafePathException, which this method lets propagate.
            string executable = _layout.ResolveClientExecutable(CurrentState.ExecutablePath);
            if (!File.Exists(executable))
            {
                throw new InvalidOperationException("The client executable is missing: " + CurrentState.ExecutablePath);
            }

            Log("launching " + executable);
            // With UseShellExecute false the executable is started directly, with the client
            // directory as its working directory.
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = _layout.ClientDirectory,
                UseShellExecute = false,
            };
            return Process.Start(info);
        }

        private void Report(Action<SessionStatus> report, SessionPhase phase, string message,
            int? percent = null, bool canLaunch = false)
        {
            // percent defaults to null and canLaunch to false, so only calls that pass true enable
            // Play.
            report(new SessionStatus { Phase = phase, Message = message, PercentComplete = percent, CanLaunch = canLaunch });
        }

        private void Log(string message)
        {
            if (_log != null) _log.Write(message);
        }
    }
}
