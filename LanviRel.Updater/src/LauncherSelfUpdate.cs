using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace LanviRel.Updater
{
    public sealed class LauncherUpdateDecision
    {
        public LauncherUpdateAction Action { get; set; }
        public string Reason { get; set; }
        public LauncherManifest Manifest { get; set; }
        /// <summary>Whether the caller should exit so the helper can replace this process's files.</summary>
        public bool RestartRequested { get; set; }
    }

    /// <summary>
    /// Keeps a launcher release current from inside that release.
    ///
    /// <para>The launcher reads the service for <i>its own channel's</i> manifest
    /// and compares that against the version the release was built with. An offer
    /// older than the installed launcher is refused rather than installed.</para>
    ///
    /// <para>Applying never touches the running launcher. The package is staged,
    /// a journal records the plan, and the native helper does the file-level swap
    /// after this process has exited.</para>
    /// </summary>
    public sealed class LauncherSelfUpdate
    {
        private readonly InstallLayout _layout;
        private readonly ChannelSettings _settings;
        private readonly Downloader _downloader;
        private readonly LauncherLog _log;

        /// <summary>
        /// Starts the native helper for a prepared plan. A seam, because it cannot
        /// be exercised without launching a process; the default builds the command
        /// line from the plan.
        /// </summary>
        public Func<LauncherUpdatePlan, string, bool> HelperLauncher { get; set; }

        public LauncherSelfUpdate(InstallLayout layout, ChannelSettings settings, Downloader downloader, LauncherLog log)
        {
            _layout = layout;
            _settings = settings;
            // A null downloader falls back to a default instance; a null log simply disables
            // logging.
            _downloader = downloader ?? new Downloader();
            _log = log;
        }

        /// <summary>
        /// Whether the offered launcher should replace this one. Pure, so which
        /// release is "newer" is decided in exactly one place and can be tested.
        /// </summary>
        public static LauncherUpdateDecision Plan(LauncherManifest manifest, ReleaseVersion installedVersion)
        {
            // Throws if manifest.LauncherVersion is null; installedVersion may be null, and the
            // messages tolerate it with ?.
            int comparison = manifest.LauncherVersion.CompareTo(installedVersion);
            if (comparison == 0)
            {
                return new LauncherUpdateDecision
                {
                    Action = LauncherUpdateAction.UpToDate,
                    Manifest = manifest,
                    Reason = "The launcher is current (" + installedVersion?.ToString() + ")."
                };
            }

            if (comparison < 0)
            {
                return new LauncherUpdateDecision
                {
                    Action = LauncherUpdateAction.Refused,
                    Manifest = manifest,
                    Reason = "The service offers launcher " + manifest.LauncherVersion
                        + ", older than the installed " + installedVersion?.ToString() + ". Refusing to downgrade."
                };
            }

            return new LauncherUpdateDecision
            {
                Action = LauncherUpdateAction.Update,
                Manifest = manifest,
                Reason = "Launcher " + manifest.LauncherVersion + " is available."
            };
        }

        public LauncherUpdateDecision CheckAndApply(Action<string> report, CancellationToken cancellation)
        {
            if (report == null)
            {
                // A no-op reporter lets the rest of the method call report without null checks.
                report = delegate (string m) { };
            }

            LauncherManifest manifest;
            try
            {
                string text = _downloader.FetchText(_settings.LauncherManifestUrl);
                manifest = LauncherManifest.Parse(text, _settings.Channel, _settings.BuildPackagePolicy());
            }
            catch (Exception ex) when (ex is DownloadException || ex is LauncherManifestException)
            {
                // The release still ships and still launches the game; it just
                // cannot update itself until the service is reachable again.
                Log("launcher update check failed: " + ex.Message);
                return new LauncherUpdateDecision
                {
                    Action = LauncherUpdateAction.Unavailable,
                    Reason = ex.Message
                };
            }

            LauncherUpdateDecision decision = Plan(manifest, _settings.LauncherReleaseVersion);
            Log("launcher plan: " + decision.Action + " -- " + decision.Reason);
            if (decision.Action != LauncherUpdateAction.Update)
            {
                return decision;
            }

            try
            {
                Prepare(manifest, report, cancellation);
                // Set only after Prepare returns, meaning the plan is saved and the helper process
                // was started.
                decision.RestartRequested = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller unchanged instead of being reported as a
                // refused update.
                throw;
            }
            catch (Exception ex) when (ex is DownloadException || ex is PackageIntegrityException
                || ex is ArchiveException || ex is UnsafePathException || ex is LauncherUpdateException
                || ex is IOException)
            {
                // Staging is cleaned, so the installed launcher keeps working
                // untouched.
                Log("launcher update refused: " + ex.Message);
                // Only staging is cleared here; a downloaded zip in the download directory is left
                // as it is.
                CleanStaging();
                return new LauncherUpdateDecision
                {
                    Action = LauncherUpdateAction.Refused,
                    Manifest = manifest,
                    Reason = ex.Message
                };
            }

            return decision;
        }

        private void Prepare(LauncherManifest manifest, Action<string> report, CancellationToken cancellation)
        {
            _layout.EnsureDirectories();
            // Leftovers from an earlier attempt are cleared first so extraction starts from an
            // empty directory.
            CleanStaging();

            string zipPath = Path.Combine(_layout.DownloadDirectory, "lanvirel-launcher-" + manifest.ReleaseId + ".zip");
            report("Downloading launcher " + manifest.LauncherVersion + "...");
            // FetchPackage is given the expected size and hash from the manifest, and extraction
            // runs only after it returns.
            _downloader.FetchPackage(manifest.PackageUrl, zipPath, manifest.PackageSizeBytes, manifest.PackageSha256,
                delegate (long received, long expected) { },
                cancellation);
            report("Verifying launcher update...");
            Log("launcher package verified: sha256 " + manifest.PackageSha256);

            ArchiveExtractor.ExtractToNewDirectory(zipPath, _layout.LauncherStagingDirectory, null);

            // Throws LauncherUpdateException for any directory, unknown name or missing baseline
            // file, before any plan exists.
            IList<string> files = LauncherOwnership.ReadCandidateFiles(_layout.LauncherStagingDirectory);

            LauncherInstallRecord current = LauncherInstallRecord.LoadOrBaseline(
                _layout.LauncherInstalledStatePath, _settings.LauncherReleaseVersion.ToString());

            // Example: release "1.4.0" at 09:05:30 UTC on a given day gives "1.4.0-" followed by
            // fourteen date-time digits; the id also names the marker and scratch directory.
            string transactionId = manifest.ReleaseId + "-"
                + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

            LauncherUpdatePlan plan = new LauncherUpdatePlan
            {
                TransactionId = transactionId,
                State = LauncherUpdateState.Prepared,
                LauncherVersion = manifest.LauncherVersion.ToString(),
                ReleaseId = manifest.ReleaseId,
                InstallRoot = _layout.RootDirectory,
                StagingDirectory = _layout.LauncherStagingDirectory,
                BackupDirectory = _layout.LauncherBackupDirectory,
                MarkerPath = StartupMarker.PathFor(_layout, transactionId),
                Files = files,
                ObsoleteFiles = current.ObsoleteAgainst(files),
                PreviousVersion = current.Version,
                PreviousReleaseId = current.ReleaseId,
                PreviousFiles = current.Files,
                MainProcessId = Process.GetCurrentProcess().Id,
                CreatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            };

            // The plan is written before the process that reads it exists.
            plan.Save(_layout.LauncherUpdatePlanPath);
            Log("launcher update prepared: " + transactionId + " (" + files.Count
                + " file(s), " + plan.ObsoleteFiles.Count + " obsolete)");

            report("Restarting to finish the launcher update...");
            if (!StartHelper(plan))
            {
                // A plan with no helper would strand a journal; remove both so the
                // next launch finds no launcher work to do.
                FileSystemOperations.DeleteFileIfExists(_layout.LauncherUpdatePlanPath);
                CleanStaging();
                throw new LauncherUpdateException("the update helper could not be started");
            }
        }

        private bool StartHelper(LauncherUpdatePlan plan)
        {
            if (HelperLauncher != null)
            {
                return HelperLauncher(plan, _layout.LauncherUpdatePlanPath);
            }

            // The helper must not run out of the directory it is about to swap, so
            // it is copied to a scratch directory first. It is the only piece of
            // the update that has to outlive the swap.
            string scratch = Path.Combine(Path.GetTempPath(), "lanvirel-launcher-update-" + plan.TransactionId);
            try
            {
                Directory.CreateDirectory(scratch);
                string source = Path.Combine(plan.StagingDirectory, LauncherOwnership.HelperFileName);
                string helper = Path.Combine(scratch, LauncherOwnership.HelperFileName);
                // Overwrite is on so a retried start for the same transaction replaces an earlier
                // copy.
                File.Copy(source, helper, true);

                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = helper,
                    Arguments = "\"" + _layout.LauncherUpdatePlanPath + "\"",
                    WorkingDirectory = scratch,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

                // Process.Start can return null without throwing; that counts as a failed start.
                if (process == null)
                {
                    return false;
                }

                Log("helper started: pid " + process.Id + " from " + scratch);
                process.Dispose();
                return true;
            }
            catch (IOException ex)
            {
                Log("helper start failed: " + ex.Message);
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                Log("helper start failed: " + ex.Message);
                return false;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Log("helper start failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Acts on a journal left by an update that did not finish.
        ///
        /// <para>A plan that is still only prepared is discarded with its staging.
        /// Otherwise, when this launcher is the update's target, the startup
        /// marker is written; any other plan is discarded.</para>
        /// </summary>
        public static void RecoverIfNeeded(InstallLayout layout, ChannelSettings settings, LauncherLog log)
        {
            // With no readable plan, any staging directory is an orphan and is removed.
            LauncherUpdatePlan plan = LauncherUpdatePlan.Load(layout.LauncherUpdatePlanPath);
            if (plan == null)
            {
                FileSystemOperations.DeleteDirectoryIfExists(layout.LauncherStagingDirectory);
                return;
            }

            // Compared as exact version strings; the target is running only if this build's
            // version equals the plan's.
            bool installedIsTarget = string.Equals(plan.LauncherVersion,
                settings.LauncherReleaseVersion.ToString(), StringComparison.Ordinal);

            if (log != null)
            {
                log.Write("launcher update journal found: " + plan.TransactionId
                    + " state=" + plan.State + " installedIsTarget=" + installedIsTarget);
            }

            // Prepared means the swap never began, so nothing was replaced and the plan can be
            // dropped.
            if (plan.State == LauncherUpdateState.Prepared)
            {
                FileSystemOperations.DeleteDirectoryIfExists(plan.StagingDirectory);
                FileSystemOperations.DeleteFileIfExists(layout.LauncherUpdatePlanPath);
                return;
            }

            if (installedIsTarget)
            {
                // The new launcher is running, so record that it started.
                StartupMarker.Write(plan.MarkerPath);
                return;
            }

            // A non-prepared plan whose target is not running is discarded without touching
            // installed files.
            FileSystemOperations.DeleteDirectoryIfExists(plan.StagingDirectory);
            FileSystemOperations.DeleteFileIfExists(layout.LauncherUpdatePlanPath);
        }

        private void CleanStaging()
        {
            FileSystemOperations.DeleteDirectoryIfExists(_layout.LauncherStagingDirectory);
        }

        private void Log(string message)
        {
            if (_log != null)
            {
                _log.Write(message);
            }
        }
    }
}
