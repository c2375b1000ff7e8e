using System;
using System.IO;

namespace LanviRel.Updater
{
    /// <summary>What the launcher should do about the offered release.</summary>
    public enum UpdateAction
    {
        UpToDate = 0,
        FreshInstall = 1,
        Update = 2,
        BlockedDowngrade = 3,
        LauncherTooOld = 4,
    }

    /// <summary>The conclusion of comparing one manifest with the installation.</summary>
    public sealed class UpdatePlan
    {
        public UpdateAction Action { get; set; }

        /// <summary>A human explanation of the decision.</summary>
        public string Reason { get; set; }

        /// <summary>
        /// Whether the launcher may start the client right now. Distinct from
        /// <see cref="RequiresDownload"/>: a launcher that refuses a downgrade
        /// may still start the client that is already installed.
        /// </summary>
        public bool CanLaunch { get; set; }

        /// <summary>
        /// The value is derived from Action, so only FreshInstall and Update ever lead to a
        /// download.
        /// </summary>
        public bool RequiresDownload
        {
            get { return Action == UpdateAction.FreshInstall || Action == UpdateAction.Update; }
        }
    }

    /// <summary>
    /// Decides, from the installed state and the offered manifest, what to do,
    /// in this order:
    /// <list type="number">
    /// <item><description>wrong channel → <see cref="UpdateAction.LauncherTooOld"/>,
    ///   because the launcher cannot install a channel it was not built for;</description></item>
    /// <item><description>launcher below the manifest's minimum → the same action,
    ///   with a message naming the version;</description></item>
    /// <item><description>nothing installed → <see cref="UpdateAction.FreshInstall"/>;</description></item>
    /// <item><description>installed from another channel →
    ///   <see cref="UpdateAction.FreshInstall"/>, replacing it;</description></item>
    /// <item><description>same release, same package digest and the executable present →
    ///   <see cref="UpdateAction.UpToDate"/>;</description></item>
    /// <item><description>otherwise the offered version against the installed one.</description></item>
    /// </list>
    /// </summary>
    public static class UpdatePlanner
    {
        /// <summary>
        /// installed may be null, in which case installedStateCorruption says why, or is null if
        /// nothing was installed; layout may be null, which disables the executable checks.
        /// </summary>
        public static UpdatePlan Plan(InstallState installed, string installedStateCorruption,
            UpdateManifest manifest, Channel launcherChannel, ReleaseVersion launcherVersion,
            InstallLayout layout)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");

            if (manifest.Channel != launcherChannel)
            {
                return new UpdatePlan
                {
                    Action = UpdateAction.LauncherTooOld,
                    CanLaunch = false,
                    Reason = "This launcher is on the " + Channels.ToWire(launcherChannel) +
                        " channel and the release is for " + Channels.ToWire(manifest.Channel) + "."
                };
            }

            // launcherVersion is dereferenced here and must not be null when a minimum is present.
            if (manifest.MinLauncherVersion != null && launcherVersion.CompareTo(manifest.MinLauncherVersion) < 0)
            {
                return new UpdatePlan
                {
                    Action = UpdateAction.LauncherTooOld,
                    CanLaunch = false,
                    Reason = "This release needs launcher " + manifest.MinLauncherVersion +
                        " or newer. Please download the current launcher from the website."
                };
            }

            if (installed == null)
            {
                return new UpdatePlan
                {
                    Action = UpdateAction.FreshInstall,
                    CanLaunch = false,
                    Reason = installedStateCorruption == null
                        ? "No client installed yet."
                        : "The installed-version record is unusable (" + installedStateCorruption + "). Reinstalling.",
                };
            }

            if (installed.Channel != launcherChannel)
            {
                return new UpdatePlan
                {
                    Action = UpdateAction.FreshInstall,
                    CanLaunch = false,
                    Reason = "The installed client came from the " + Channels.ToWire(installed.Channel) +
                        " channel. Replacing it with the " + Channels.ToWire(launcherChannel) + " release.",
                };
            }

            // The release id is compared ordinally and the digest case-insensitively; both must
            // match before the installed files are checked on disk.
            if (string.Equals(installed.ReleaseId, manifest.ReleaseId, StringComparison.Ordinal) &&
                string.Equals(installed.PackageSha256, manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
            {
                string problem = DescribeExecutableProblem(layout, installed.ExecutablePath);
                if (problem != null)
                {
                    // Same release on record but the files on disk do not
                    // satisfy the executable gate: repair by reinstalling the
                    // same release, rather than declaring up to date.
                    return new UpdatePlan
                    {
                        Action = UpdateAction.FreshInstall,
                        CanLaunch = false,
                        Reason = "The installed client is incomplete (" + problem + "). Reinstalling.",
                    };
                }
                return new UpdatePlan
                {
                    Action = UpdateAction.UpToDate,
                    CanLaunch = true,
                    Reason = "LanviRel " + installed.ClientVersion + " is up to date.",
                };
            }

            int comparison = manifest.ClientVersion.CompareTo(installed.ClientVersion);

            // A downgrade that is not allowed keeps the installed client, and it may still be
            // played as long as its executable is present.
            if (comparison < 0 && !manifest.AllowDowngrade)
            {
                string problem = DescribeExecutableProblem(layout, installed.ExecutablePath);
                return new UpdatePlan
                {
                    Action = UpdateAction.BlockedDowngrade,
                    CanLaunch = problem == null,
                    Reason = "The channel offers " + manifest.ClientVersion + ", older than the installed " +
                        installed.ClientVersion + ". Keeping the installed client.",
                };
            }

            // This branch also covers an equal version with a different releaseId or digest, so a
            // republished build is installed again.
            return new UpdatePlan
            {
                Action = UpdateAction.Update,
                CanLaunch = false,
                Reason = comparison < 0
                    ? "Rolling back to LanviRel " + manifest.ClientVersion + "."
                    : "Updating from " + installed.ClientVersion + " to " + manifest.ClientVersion + ".",
            };
        }

        /// <summary>
        /// Why the recorded client executable cannot be started, phrased as a
        /// human reason, or null when it can (or no layout is given).
        /// </summary>
        public static string DescribeExecutableProblem(InstallLayout layout, string relativeExecutablePath)
        {
            // A null layout means no check is possible, so it reports no problem.
            if (layout == null) return null;

            if (string.IsNullOrEmpty(relativeExecutablePath))
            {
                return "no client executable is recorded";
            }
            string resolved;
            try
            {
                resolved = layout.ResolveClientExecutable(relativeExecutablePath);
            }
            catch (UnsafePathException ex)
            {
                return ex.Message;
            }
            if (!File.Exists(resolved))
            {
                return "missing " + relativeExecutablePath;
            }
            return null;
        }
    }
}
