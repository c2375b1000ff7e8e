using System;
using System.Collections.Generic;

namespace LanviRel.Updater
{
    /// <summary>
    /// Effective launcher configuration: the compiled channel plus the manifest
    /// endpoint it points at.
    /// </summary>
    public sealed class ChannelSettings
    {
        /// <summary>The launcher version.</summary>
        public const string LauncherVersion = "1.1.2";

        /// <summary>
        /// The channel this artifact was compiled for. Differing local values
        /// change this constant; it is never supplied by configuration.
        /// </summary>
        public const Channel CompiledChannel = Channel.Prod;

        /// <summary>
        /// Local override of the compiled channel and endpoint is forbidden while
        /// Prod exists. Making this true requires a new compile-time decision so a
        /// generic Staging/development ZIP cannot silently become authoritative Prod.
        /// </summary>
        public const bool AllowsLocalOverride = false;

        public Channel Channel { get; private set; }
        public string ManifestUrl { get; private set; }

        /// <summary>Endpoint of the launcher's own self-update plan.</summary>
        public string LauncherManifestUrl { get; private set; }

        public ReleaseVersion LauncherReleaseVersion { get; private set; }

        /// <summary>Compile-time package origins outside the manifest origin.</summary>
        public IList<string> AdditionalPackageHosts { get; private set; }

        /// <summary>
        /// Always null. The file-based channel override is disabled by
        /// <see cref="AllowsLocalOverride"/>; there is no value under which a local
        /// override is accepted.
        /// </summary>
        public string OverrideSource { get; private set; }

        private ChannelSettings()
        {
        }

        /// <summary>
        /// Whether this channel must use a secure transport. Only DSV is exempt,
        /// and only as a loopback/private/file endpoint (enforced separately).
        /// </summary>
        public bool RequireSecureTransport
        {
            get { return EndpointPolicy.RequiresSecureEndpoint(Channel); }
        }

        public PackageOriginPolicy BuildPackagePolicy()
        {
            // Only DSV skips secure transport, so only DSV gets the local-development package
            // policy; every other channel is tied to the manifest origin plus the compiled extra
            // hosts.
            if (!EndpointPolicy.RequiresSecureEndpoint(Channel))
            {
                return PackageOriginPolicy.LocalDevelopment();
            }
            return PackageOriginPolicy.SameOriginAs(ManifestUrl, AdditionalPackageHosts);
        }

        /// <summary>
        /// Resolves the effective configuration. Local channel/endpoint selection is
        /// intentionally unavailable; packaged artifacts cannot retarget themselves.
        /// Throws <see cref="InvalidOperationException"/> when the compiled
        /// endpoint fails endpoint policy (e.g. Prod with a placeholder host).
        /// </summary>
        public static ChannelSettings Resolve(string executableDirectory)
        {
            // The endpoints are compiled in and executableDirectory is not read, so no file beside
            // the executable can change the channel or URL.
            ChannelSettings settings = new ChannelSettings
            {
                Channel = CompiledChannel,
                ManifestUrl = ChannelEndpoint.ManifestUrl,
                LauncherManifestUrl = ChannelEndpoint.LauncherManifestUrl,
                LauncherReleaseVersion = ReleaseVersion.Parse(LauncherVersion),
                AdditionalPackageHosts = new List<string>(ChannelEndpoint.AdditionalPackageHosts)
            };

            string reason;
            // Both endpoints are validated at startup, so a build with a placeholder or insecure
            // host fails here, before any network request is made.
            if (!EndpointPolicy.TryValidateManifestEndpoint(settings.Channel, settings.ManifestUrl, out reason))
            {
                throw new InvalidOperationException(
                    "This launcher was built with an unusable " + Channels.ToWire(settings.Channel) +
                    " update endpoint: " + reason);
            }
            if (!EndpointPolicy.TryValidateManifestEndpoint(settings.Channel, settings.LauncherManifestUrl, out reason))
            {
                throw new InvalidOperationException(
                    "This launcher was built with an unusable " + Channels.ToWire(settings.Channel) +
                    " launcher-update endpoint: " + reason);
            }

            return settings;
        }
    }
}
