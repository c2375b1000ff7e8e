using System;
using System.IO;
using System.Globalization;
using System.Text;

namespace LanviRel.Updater
{
    /// <summary>Where a recovery attempt ended.</summary>
    public enum RecoveryOutcome
    {
        /// <summary>There was no interrupted transaction to recover.</summary>
        NothingToDo = 0,
        /// <summary>The previous client was restored from backup.</summary>
        RolledBack = 1,
        /// <summary>The interruption happened after promotion; the new client stands.</summary>
        CommittedAlready = 2,
        /// <summary>Neither the new nor the previous client could be confirmed.</summary>
        NothingRecoverable = 3,
    }

    /// <summary>How far an update transaction had reached.</summary>
    public enum TransactionStage
    {
        /// <summary>The candidate exists in staging; the live client is untouched.</summary>
        CandidateReady = 1,
        /// <summary>The live client has been moved to backup.</summary>
        LiveMovedToBackup = 2,
        /// <summary>The candidate is live; player files are restored next.</summary>
        CandidatePromoted = 3,
    }

    /// <summary>The update endpoints compiled into the launcher.</summary>
    internal static class ChannelEndpoint
    {
        public const string ManifestUrl = "https://updates.game-host.example/updates/prod/latest";

        /// <summary>The launcher's own update manifest.</summary>
        public const string LauncherManifestUrl = "https://updates.game-host.example/updates/launcher/prod/latest";

        /// <summary>Hosts a package may come from besides the manifest's own. Empty.</summary>
        public static readonly string[] AdditionalPackageHosts = new string[0];
    }

    /// <summary>The launcher's own channel.</summary>
    public enum Channel
    {
        Dsv = 1,
        Staging = 2,
        Prod = 3,
    }

    /// <summary>The launcher's own assessment of its update manifest.</summary>
    public enum LauncherUpdateAction
    {
        UpToDate,
        Update,
        Unavailable,
        Refused,
    }

    /// <summary>Where a launcher self-update is.</summary>
    public enum LauncherUpdateState
    {
        Prepared,
        Applying,
        Applied,
        Verified,
        RolledBack,
    }

    /// <summary>
    /// Atomic install and rollback of one verified release package.
    ///
    /// <para>
    /// The order is: validate the candidate in staging → copy the installed
    /// state → move the live client aside to the backup directory → promote
    /// staging to the client directory → restore preserved player files →
    /// write the installed state → delete the journal, the backup and the
    /// copy. A journal records the stage, so after a crash
    /// <see cref="RecoverIfNeeded"/> can restore the backup and its state or
    /// keep the promoted client.
    /// </para>
    /// </summary>
    public sealed class UpdateTransaction
    {
        private readonly InstallLayout _layout;
        private readonly Action<string> _log;

        public UpdateTransaction(InstallLayout layout, Action<string> log)
        {
            // A null log is replaced with a no-op, so _log can always be called.
            _layout = layout ?? throw new ArgumentNullException(nameof(layout));
            _log = log ?? delegate(string message) { };
        }

        /// <summary>
        /// Installs the already verified package as the live client and
        /// carries the player's files over from the previous one.
        /// </summary>
        public PreservationResult Apply(string verifiedPackagePath, UpdateManifest manifest,
            ArchiveExtractor.ProgressCallback extractionProgress)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");

            _layout.EnsureDirectories();
            // Start from an empty staging area and no stale backup.
            FileSystemOperations.DeleteDirectoryIfExists(_layout.StagingDirectory);
            FileSystemOperations.DeleteDirectoryIfExists(_layout.BackupDirectory);

            _log("Extracting candidate payload");
            ArchiveExtractor.ExtractToNewDirectory(verifiedPackagePath, _layout.StagingDirectory, extractionProgress);
            // The candidate is checked before the live client is touched, so a bad package fails
            // while the installed client is still intact.
            ValidateCandidate(_layout.StagingDirectory, manifest);

            Preservation preservation = new Preservation(manifest.AdditionalPreservedPaths);
            // The installed state is copied before the journal exists, so a rollback can put it
            // back with the previous client even after the new state is saved.
            FileSystemOperations.DeleteFileIfExists(_layout.PreviousStatePath);
            if (File.Exists(_layout.InstalledStatePath))
            {
                File.Copy(_layout.InstalledStatePath, _layout.PreviousStatePath);
            }
            // The journal is written before the move, so a crash during the move is recovered from
            // the backup.
            WriteJournal(TransactionStage.CandidateReady, manifest);

            // On a first install there is nothing to back up or preserve, and the journal still
            // advances through every stage.
            bool hadLiveClient = Directory.Exists(_layout.ClientDirectory);
            if (hadLiveClient)
            {
                _log("Moving current client aside");
                FileSystemOperations.MoveDirectory(_layout.ClientDirectory, _layout.BackupDirectory);
            }
            WriteJournal(TransactionStage.LiveMovedToBackup, manifest);

            _log("Promoting new client");
            FileSystemOperations.MoveDirectory(_layout.StagingDirectory, _layout.ClientDirectory);
            WriteJournal(TransactionStage.CandidatePromoted, manifest);

            PreservationResult result = new PreservationResult();
            if (hadLiveClient)
            {
                _log("Restoring player files");
                result = preservation.RestoreInto(_layout.BackupDirectory, _layout.ClientDirectory);
                _log("Preserved " + result.Restored + " player file(s); " + result.SupersededByRelease +
                    " superseded by the release; " + result.Discarded + " obsolete file(s) dropped");
            }

            // The state is saved only after the player files are restored; a crash before the
            // journal is deleted leaves the backup, and recovery rolls back to the previous state.
            InstallState.Create(manifest).Save(_layout.InstalledStatePath);

            _log("Committing");
            // The journal is deleted before the backup, so a crash in between leaves no journal,
            // and the stale backup and state copy are cleared by the next Apply.
            FileSystemOperations.DeleteFileIfExists(_layout.TransactionPath);
            FileSystemOperations.DeleteDirectoryIfExists(_layout.BackupDirectory);
            FileSystemOperations.DeleteFileIfExists(_layout.PreviousStatePath);

            return result;
        }

        /// <summary>
        /// Rejects a staged candidate that does not contain the manifest's
        /// executable inside it, and discards the staging tree.
        /// </summary>
        private void ValidateCandidate(string candidateDirectory, UpdateManifest manifest)
        {
            string executable;
            try
            {
                executable = SafePath.ResolveWithin(candidateDirectory, manifest.ExecutablePath);
            }
            catch (UnsafePathException ex)
            {
                // The staging tree is removed on rejection so that a rejected candidate cannot be
                // promoted later.
                FileSystemOperations.DeleteDirectoryIfExists(candidateDirectory);
                throw new UpdateApplyException("candidate rejected: " + ex.Message);
            }
            if (!File.Exists(executable))
            {
                FileSystemOperations.DeleteDirectoryIfExists(candidateDirectory);
                throw new UpdateApplyException("candidate rejected: the package does not contain '" +
                    manifest.ExecutablePath + "'");
            }
        }

        /// <summary>
        /// Recovers an interrupted transaction from directory state: a backup
        /// that still exists is restored as the live client, with the state
        /// copied before it; otherwise a live client stands. Staging, backup,
        /// state copy and journal are removed afterwards.
        /// </summary>
        public RecoveryOutcome RecoverIfNeeded()
        {
            if (!File.Exists(_layout.TransactionPath))
            {
                return RecoveryOutcome.NothingToDo;
            }

            TransactionStage stage;
            if (!TryReadJournalStage(out stage))
            {
                _log("Update journal is unreadable; recovering from directory state");
                // Without a readable journal the stage is only a guess; the outcome below depends
                // on which directories exist, not on the stage.
                stage = Directory.Exists(_layout.BackupDirectory)
                    ? TransactionStage.CandidatePromoted
                    : TransactionStage.CandidateReady;
            }

            _log("Recovering an interrupted update (stage: " + stage + ")");

            bool backupExists = Directory.Exists(_layout.BackupDirectory);
            bool liveExists = Directory.Exists(_layout.ClientDirectory);

            RecoveryOutcome outcome;
            // Whenever a backup exists it takes priority over any live tree, because that live
            // tree may be a partly promoted candidate.
            if (backupExists)
            {
                // The state goes back first, so a crash before the move repeats both; with no copy
                // there was no state before the update.
                if (File.Exists(_layout.PreviousStatePath))
                {
                    FileSystemOperations.WriteFileAtomic(_layout.InstalledStatePath,
                        File.ReadAllText(_layout.PreviousStatePath, Encoding.UTF8));
                }
                else
                {
                    FileSystemOperations.DeleteFileIfExists(_layout.InstalledStatePath);
                }
                if (liveExists)
                {
                    FileSystemOperations.DeleteDirectoryIfExists(_layout.ClientDirectory);
                }
                FileSystemOperations.MoveDirectory(_layout.BackupDirectory, _layout.ClientDirectory);
                outcome = RecoveryOutcome.RolledBack;
            }
            else if (liveExists)
            {
                outcome = RecoveryOutcome.CommittedAlready;
            }
            else
            {
                outcome = RecoveryOutcome.NothingRecoverable;
            }

            FileSystemOperations.DeleteDirectoryIfExists(_layout.StagingDirectory);
            FileSystemOperations.DeleteDirectoryIfExists(_layout.BackupDirectory);
            FileSystemOperations.DeleteFileIfExists(_layout.PreviousStatePath);
            FileSystemOperations.DeleteFileIfExists(_layout.TransactionPath);

            _log("Recovery outcome: " + outcome);
            return outcome;
        }

        private void WriteJournal(TransactionStage stage, UpdateManifest manifest)
        {
            StringBuilder json = new StringBuilder();
            json.Append("{\n");
            json.Append("  \"schemaVersion\": 1,\n");
            json.Append("  \"stage\": ").Append(Json.Quote(stage.ToString())).Append(",\n");
            json.Append("  \"channel\": ").Append(Json.Quote(Channels.ToWire(manifest.Channel))).Append(",\n");
            json.Append("  \"targetReleaseId\": ").Append(Json.Quote(manifest.ReleaseId)).Append(",\n");
            json.Append("  \"startedAtUtc\": ").Append(Json.Quote(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))).Append("\n");
            json.Append("}\n");
            // The write is atomic, so recovery reads either the previous stage or the new one,
            // never a half-written file.
            FileSystemOperations.WriteFileAtomic(_layout.TransactionPath, json.ToString());
        }

        private bool TryReadJournalStage(out TransactionStage stage)
        {
            stage = TransactionStage.CandidateReady;
            try
            {
                string text = File.ReadAllText(_layout.TransactionPath, Encoding.UTF8);
                string wire = Json.RequireString(Json.ParseObject(text), "stage");
                foreach (TransactionStage candidate in Enum.GetValues(typeof(TransactionStage)))
                {
                    // Stages are matched by their enum names, written by WriteJournal with
                    // stage.ToString(), so renaming a member makes older journals unreadable.
                    if (string.Equals(candidate.ToString(), wire, StringComparison.Ordinal))
                    {
                        stage = candidate;
                        return true;
                    }
                }
                return false;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    public sealed class UpdateApplyException : Exception
    {
        public UpdateApplyException(string message) : base(message) { }
    }
}
