using System;
using System.Net;
using System.Net.Sockets;

namespace LanviRel.Updater
{
    /// <summary>
    /// Endpoint acceptance rules. The channel decides how strict transport is;
    /// placeholder hosts are refused for every secure channel so a copied example
    /// URL cannot reach a client.
    /// </summary>
    public static class EndpointPolicy
    {
        /// <summary>
        /// Hostnames that are documentation placeholders or otherwise never a
        /// real endpoint.
        /// </summary>
        private static readonly string[] PlaceholderHosts = new string[]
        {
            "example.com",
            "example.net",
            "example.org",
            "example.invalid",
            "example.test",
            "invalid",
            "test",
            "localhost",
            "changeme",
            "your-domain.com",
            "yourdomain.com",
            "lanvirel.example",
            "todo",
        };

        /// <summary>
        /// Whether the channel must use a secure (https) transport. Every channel
        /// except DSV does.
        /// </summary>
        public static bool RequiresSecureEndpoint(Channel channel)
        {
            // Any channel added to the enum later is treated as secure by default.
            return channel != Channel.Dsv;
        }

        /// <summary>
        /// Accepts the manifest endpoint, or reports why it was refused. The
        /// channel must have a manifest endpoint: a missing URL is refused here
        /// rather than resolved from any other source.
        /// </summary>
        public static bool TryValidateManifestEndpoint(Channel channel, string url, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(url))
            {
                reason = "no manifest endpoint was supplied";
                return false;
            }

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                reason = "'" + url + "' is not an absolute URL";
                return false;
            }

            bool isHttps = uri.Scheme == Uri.UriSchemeHttps;
            bool isHttp = uri.Scheme == Uri.UriSchemeHttp;
            bool isFile = uri.Scheme == Uri.UriSchemeFile;
            if (!isHttps && !isHttp && !isFile)
            {
                reason = "scheme '" + uri.Scheme + "' is not allowed for an update endpoint";
                return false;
            }

            // DSV accepts http, https and file without any host checks.
            if (!RequiresSecureEndpoint(channel))
            {
                // DSV: loopback/private addressing and file:// are the point.
                return true;
            }

            if (!isHttps)
            {
                reason = "the " + Channels.ToWire(channel) + " endpoint must use https, not '" + uri.Scheme + "'";
                return false;
            }

            // Host checks come after the https check; a host such as "localhost" is reported here
            // as loopback rather than as a placeholder.
            if (IsLoopbackOrPrivate(uri))
            {
                reason = "the " + Channels.ToWire(channel) + " endpoint must not point at a loopback or private address ('" + uri.Host + "')";
                return false;
            }

            if (IsPlaceholderHost(uri.Host))
            {
                reason = "'" + uri.Host + "' is a placeholder hostname; supply the real " + Channels.ToWire(channel) + " endpoint";
                return false;
            }

            // A real endpoint is a fully-qualified name.
            if (uri.Host.IndexOf('.') < 0)
            {
                reason = "'" + uri.Host + "' is not a fully qualified hostname";
                return false;
            }

            return true;
        }

        public static bool IsPlaceholderHost(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return true;
            }

            // The trailing dot is trimmed so "example.com." matches. The suffix test also catches
            // subdomains: "cdn.example.com" is refused, but "myexample.com" is not.
            string lowered = host.ToLowerInvariant().TrimEnd('.');
            foreach (string placeholder in PlaceholderHosts)
            {
                if (lowered == placeholder)
                {
                    return true;
                }
                if (lowered.EndsWith("." + placeholder, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsLoopbackOrPrivate(Uri uri)
        {
            string host = uri.Host;
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            IPAddress address;
            // Ordinary hostnames are not resolved here, so a name that resolves to a private
            // address is not caught by this check.
            if (!IPAddress.TryParse(host, out address))
            {
                return false;
            }

            if (IPAddress.IsLoopback(address))
            {
                return true;
            }

            byte[] octets = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork && octets.Length == 4)
            {
                if (octets[0] == 10) return true;                                   // 10.0.0.0/8
                if (octets[0] == 192 && octets[1] == 168) return true;              // 192.168.0.0/16
                if (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31) return true; // 172.16.0.0/12
                if (octets[0] == 169 && octets[1] == 254) return true;              // link-local 169.254.0.0/16
                if (octets[0] == 0) return true;                                    // 0.0.0.0/8
            }
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal) return true;
                // Masking with 0xFE matches both fc and fd as the first byte, which covers
                // fc00::/7.
                if (octets.Length == 16 && (octets[0] & 0xFE) == 0xFC) return true; // fc00::/7 unique local
            }
            return false;
        }
    }
}
