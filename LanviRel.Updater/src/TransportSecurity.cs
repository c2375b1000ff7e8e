using System.Net;

namespace LanviRel.Updater
{
    /// <summary>Transport settings the downloader needs before its first request.</summary>
    public static class TransportSecurity
    {
        /// <summary>
        /// .NET Framework may default to protocols older than TLS 1.2, which update hosts
        /// refuse; TLS 1.2 is added to whatever the runtime already allows.
        /// </summary>
        public static void EnsureModernTls()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
