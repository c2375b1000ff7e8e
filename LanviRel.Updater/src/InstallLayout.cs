using System.IO;

namespace LanviRel.Updater
{
    /// <summary>
    /// Fixed directory contract for a launcher installation:
    ///
    /// <code>
    /// &lt;LauncherDirectory&gt;
    ///   client/                 active installed client (relative exe path)
    ///   state/installed.json    current installation proof
    ///   state/required-update.json  optional manifest that makes play explicitly blocking
    ///   state/transaction.json  present only during an update; selects the valid tree
    ///   state/installed.previous.json  present only during an update; the state a rollback puts back
    ///   state/launcher.log      plain-text log
    ///   work/download/          partial downloads (*.part), removed after verification
    ///   work/staging/           archive extraction only, never the executable fallback
    ///   work/backup/            exact previous active tree during an update
    /// </code>
    ///
    /// The active tree is always a real <c>client/</c> directory. An update builds a
    /// full verified shadow in <c>work/staging/</c>, moves the old tree to
    /// <c>work/backup/</c> and promotes staging only after verification.
    /// </summary>
    public sealed class InstallLayout
    {
        public string RootDirectory { get; private set; }

        public InstallLayout(string rootDirectory)
        {
            if (string.IsNullOrEmpty(rootDirectory))
            {
                throw new System.ArgumentException("rootDirectory is required", "rootDirectory");
            }
            // The root is made absolute once, so every derived path stays fixed even if the
            // working directory changes later.
            RootDirectory = Path.GetFullPath(rootDirectory);
        }

        public string ClientDirectory
        {
            get { return Path.Combine(RootDirectory, "client"); }
        }

        public string StateDirectory
        {
            get { return Path.Combine(RootDirectory, "state"); }
        }

        public string InstalledStatePath
        {
            get { return Path.Combine(StateDirectory, "installed.json"); }
        }

        public string TransactionPath
        {
            get { return Path.Combine(StateDirectory, "transaction.json"); }
        }

        public string PreviousStatePath
        {
            get { return Path.Combine(StateDirectory, "installed.previous.json"); }
        }

        public string RequiredUpdatePath
        {
            get { return Path.Combine(StateDirectory, "required-update.json"); }
        }

        public string LogPath
        {
            get { return Path.Combine(StateDirectory, "launcher.log"); }
        }

        public string WorkDirectory
        {
            get { return Path.Combine(RootDirectory, "work"); }
        }

        public string DownloadDirectory
        {
            get { return Path.Combine(WorkDirectory, "download"); }
        }

        public string StagingDirectory
        {
            get { return Path.Combine(WorkDirectory, "staging"); }
        }

        public string BackupDirectory
        {
            get { return Path.Combine(WorkDirectory, "backup"); }
        }

        public string LauncherStagingDirectory
        {
            get { return Path.Combine(WorkDirectory, "launcher-staging"); }
        }

        public string LauncherBackupDirectory
        {
            get { return Path.Combine(WorkDirectory, "launcher-backup"); }
        }

        public string LauncherUpdatePlanPath
        {
            get { return Path.Combine(StateDirectory, "launcher-update.json"); }
        }

        public string LauncherInstalledStatePath
        {
            get { return Path.Combine(StateDirectory, "launcher-installed.json"); }
        }

        /// <summary>Resolves the configured client executable within the active tree.</summary>
        public string ResolveClientExecutable(string relativeExecutablePath)
        {
            // The relative executable path is checked to stay inside client/, so a configured path
            // cannot point outside the active tree.
            return SafePath.ResolveWithin(ClientDirectory, relativeExecutablePath);
        }

        public void EnsureDirectories()
        {
            Directory.CreateDirectory(RootDirectory);
            Directory.CreateDirectory(StateDirectory);
            // Staging and backup are not created here; extraction requires that staging does not
            // exist yet.
            Directory.CreateDirectory(WorkDirectory);
            Directory.CreateDirectory(DownloadDirectory);
        }

        /// <summary>
        /// Removes the staging and backup directories and any partial downloads.
        /// </summary>
        public void ClearWorkspace()
        {
            FileSystemOperations.DeleteDirectoryIfExists(StagingDirectory);
            FileSystemOperations.DeleteDirectoryIfExists(BackupDirectory);
            if (Directory.Exists(DownloadDirectory))
            {
                // Only *.part files are removed; verified downloads in the same folder are kept.
                foreach (string partial in Directory.GetFiles(DownloadDirectory, "*.part"))
                {
                    try
                    {
                        File.Delete(partial);
                    }
                    catch (IOException)
                    {
                        // A partial that is still locked is removed on the next pass.
                    }
                    catch (System.UnauthorizedAccessException)
                    {
                        // A partial that is still locked is removed on the next pass.
                    }
                }
            }
        }
    }
}
