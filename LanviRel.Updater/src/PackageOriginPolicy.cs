/*
 * Decides whether a package URL may be fetched. A policy is built in one of two modes: local
 * development, which checks only the scheme, or same-origin, which pins the host and port parsed
 * from the manifest URL. IsAllowed returns false with a readable refusal instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace LanviRel.Updater
{
    /// <summary>
    /// Where a package named by a manifest may be downloaded from. A secure channel takes
    /// https on the manifest's own host and port, or on a compiled additional host; DSV also
    /// takes http and file, as <see cref="EndpointPolicy"/> does for its endpoints.
    /// </summary>
    public sealed class PackageOriginPolicy
    {
        private readonly bool _localDevelopment;
        private readonly string _host;
        private readonly int _port;
        private readonly List<string> _additionalHosts;

        /// <summary>
        /// Private so that a policy can only come from the two factories below.
        /// </summary>
        private PackageOriginPolicy(bool localDevelopment, string host, int port, IList<string> additionalHosts)
        {
            _localDevelopment = localDevelopment;
            _host = host;
            _port = port;
            // Copies the caller's list, so later changes to it do not alter the policy; null
            // becomes no extra hosts.
            _additionalHosts = new List<string>(additionalHosts ?? new string[0]);
        }

        public static PackageOriginPolicy LocalDevelopment()
        {
            return new PackageOriginPolicy(true, null, 0, null);
        }

        public static PackageOriginPolicy SameOriginAs(string manifestUrl, IList<string> additionalHosts)
        {
            Uri manifest = new Uri(manifestUrl);
            return new PackageOriginPolicy(false, manifest.Host, manifest.Port, additionalHosts);
        }

        public bool IsAllowed(Uri url, out string refusal)
        {
            refusal = null;
            if (_localDevelopment)
            {
                // Any host is accepted in this mode; only the scheme is checked.
                if (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeFile)
                {
                    return true;
                }
                refusal = "scheme '" + url.Scheme + "' is not allowed for a package";
                return false;
            }

            if (url.Scheme != Uri.UriSchemeHttps)
            {
                refusal = "a package must use https, not '" + url.Scheme + "'";
                return false;
            }

            if (string.Equals(url.Host, _host, StringComparison.OrdinalIgnoreCase) && url.Port == _port)
            {
                return true;
            }
            foreach (string host in _additionalHosts)
            {
                // Additional hosts are compared by name alone, so any port on them is accepted.
                if (string.Equals(url.Host, host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            refusal = "'" + url.Authority + "' is neither the manifest's origin nor a compiled package host";
            return false;
        }
    }
}
