namespace LanviRel.Updater
{
    /// <summary>
    /// A self-update that the helper executable carries out after the launcher exits.
    /// </summary>
    public enum LauncherUpdateState
    {
        /// <summary>Staged and verified, waiting for the launcher to exit.</summary>
        Prepared,

        /// <summary>The helper has the install root and is swapping files.</summary>
        Applying,

        /// <summary>All files are in place; the new launcher has not yet proven it starts.</summary>
        Applied,

        /// <summary>The new launcher wrote its startup marker.  The update is complete.</summary>
        Verified,

        /// <summary>Anything went wrong after files were touched, or the new launcher did not start.</summary>
        RolledBack
    }
}
