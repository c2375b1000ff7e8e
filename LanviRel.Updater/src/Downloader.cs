using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace LanviRel.Updater
{
    /// <summary>Transport, network, or sizing failure while obtaining a remote artifact.</summary>
    public sealed class DownloadException : Exception
    {
        public DownloadException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Fetches the release manifest and the update archive. Plain HTTP/HTTPS goes
    /// through <see cref="HttpWebRequest"/>; <c>file://</c> URIs are served from disk
    /// so a certified manifest can point at the local development feed without a
    /// service. Every artifact is size-pinned by the caller.
    /// </summary>
    public sealed class Downloader
    {
        public delegate void ProgressCallback(long bytesReceived, long bytesExpected);

        /// <summary>
        /// Runs once per process, before the first Downloader instance exists.
        /// </summary>
        static Downloader()
        {
            // Enables modern TLS versions on .NET Framework before any request is made.
            TransportSecurity.EnsureModernTls();
        }

        /// <summary>
        /// Used both as the Pump read buffer and as the FileStream buffer size: 131,072 bytes.
        /// </summary>
        private const int BufferSize = 128 * 1024;

        /// <summary>Milliseconds allowed for the (small) manifest request.</summary>
        public int ManifestTimeoutMilliseconds = 20000;

        /// <summary>Milliseconds allowed for the update archive request.</summary>
        public int PackageTimeoutMilliseconds = 60000;

        public string UserAgent = "LanviRel-Launcher/1.0";

        /// <summary>
        /// Reads the manifest. For <c>file://</c> the file must exist; for HTTP(S) a
        /// 200 response carries the body.
        /// </summary>
        public string FetchText(string url)
        {
            // A relative or malformed URL makes new Uri throw UriFormatException here, outside the
            // try, so that exception is not converted to DownloadException.
            Uri uri = new Uri(url);
            if (uri.Scheme == Uri.UriSchemeFile)
            {
                string localPath = uri.LocalPath;
                if (!File.Exists(localPath))
                {
                    throw new DownloadException("no manifest at " + localPath);
                }

                FileInfo info = new FileInfo(localPath);
                // The length is checked before reading, so an oversize manifest file is never
                // loaded into memory.
                if (info.Length > Json.MaxDocumentBytes)
                {
                    throw new DownloadException("manifest exceeds " + Json.MaxDocumentBytes + " bytes");
                }

                return File.ReadAllText(localPath, Encoding.UTF8);
            }

            HttpWebRequest request = CreateRequest(uri, ManifestTimeoutMilliseconds);
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse raises WebException for error statuses, so this check catches
                    // success-class replies other than 200, such as 204.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new DownloadException("manifest request returned HTTP " + ((int)response.StatusCode).ToString());
                    }

                    using (Stream body = response.GetResponseStream())
                    {
                        byte[] buffer = new byte[8192];
                        // The limit is checked after each chunk, so reading stops within one
                        // 8,192-byte buffer of passing Json.MaxDocumentBytes instead of buffering
                        // an unbounded body.
                        MemoryStream collected = new MemoryStream();
                        int read;
                        while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            collected.Write(buffer, 0, read);
                            if (collected.Length > Json.MaxDocumentBytes)
                            {
                                throw new DownloadException("manifest exceeds " + Json.MaxDocumentBytes + " bytes");
                            }
                        }
                        // The body is decoded only once it has all been collected, so a multi-byte
                        // UTF-8 character split across two reads is still decoded correctly.
                        return Encoding.UTF8.GetString(collected.ToArray());
                    }
                }
            }
            catch (WebException error)
            {
                throw new DownloadException(DescribeWebException(error, "manifest"));
            }
        }

        /// <summary>
        /// Downloads the update archive to <paramref name="destinationPath"/>, refusing
        /// to let the body exceed <paramref name="expectedSizeBytes"/>. A short body is
        /// reported as a size mismatch rather than trusted.
        /// </summary>
        public void FetchPackage(string url, string destinationPath, long expectedSizeBytes, string expectedSha256, ProgressCallback progress, CancellationToken cancellation)
        {
            // Both the partial and the final file are removed first, so nothing left by an earlier
            // attempt can be verified or mistaken for this download.
            string partialPath = destinationPath + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
            FileSystemOperations.DeleteFileIfExists(partialPath);
            FileSystemOperations.DeleteFileIfExists(destinationPath);

            Uri uri = new Uri(url);
            try
            {
                if (uri.Scheme == Uri.UriSchemeFile)
                {
                    CopyFromFile(uri.LocalPath, partialPath, expectedSizeBytes, progress, cancellation);
                }
                else
                {
                    CopyFromHttp(uri, partialPath, expectedSizeBytes, progress, cancellation);
                }

                // Verification runs on the partial file; if it throws, the catch below deletes the
                // partial, and the destination stays absent because it was removed at the start.
                PackageVerifier.VerifyOrThrow(partialPath, expectedSizeBytes, expectedSha256);
                // File.Move fails when the destination exists, which is another reason it was
                // deleted at the start.
                File.Move(partialPath, destinationPath);
            }
            catch
            {
                FileSystemOperations.DeleteFileIfExists(partialPath);
                throw;
            }
        }

        private void CopyFromFile(string sourcePath, string partialPath, long expectedSizeBytes, ProgressCallback progress, CancellationToken cancellation)
        {
            if (!File.Exists(sourcePath))
            {
                throw new DownloadException("no package at " + sourcePath);
            }

            using (FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize))
            using (FileStream target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize))
            {
                Pump(source, target, expectedSizeBytes, progress, cancellation);
            }
        }

        private void CopyFromHttp(Uri uri, string partialPath, long expectedSizeBytes, ProgressCallback progress, CancellationToken cancellation)
        {
            HttpWebRequest request = CreateRequest(uri, PackageTimeoutMilliseconds);
            // Timeout covers obtaining the response, while ReadWriteTimeout bounds each read of
            // the body stream, so a stalled transfer also ends after PackageTimeoutMilliseconds.
            request.ReadWriteTimeout = PackageTimeoutMilliseconds;

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new DownloadException("package request returned HTTP " + ((int)response.StatusCode).ToString());
                    }

                    // ContentLength is -1 when the server sends no length, as with chunked
                    // transfer; then only Pump's running count and the later verification enforce
                    // the size.
                    if (response.ContentLength >= 0 && response.ContentLength != expectedSizeBytes)
                    {
                        throw new DownloadException("package size mismatch before transfer: manifest says " + expectedSizeBytes.ToString(CultureInfo.InvariantCulture) + ", server says " + response.ContentLength.ToString(CultureInfo.InvariantCulture));
                    }

                    using (Stream body = response.GetResponseStream())
                    using (FileStream target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize))
                    {
                        Pump(body, target, expectedSizeBytes, progress, cancellation);
                    }
                }
            }
            catch (WebException error)
            {
                throw new DownloadException(DescribeWebException(error, "package"));
            }
        }

        private static void Pump(Stream source, Stream target, long expectedSizeBytes, ProgressCallback progress, CancellationToken cancellation)
        {
            byte[] buffer = new byte[BufferSize];
            long received = 0;
            int read;
            // A short body simply ends this loop, leaving PackageVerifier's size check to reject
            // it; cancellation is checked once per received chunk, and the partial file it leaves
            // is deleted by FetchPackage's catch.
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                received += read;
                // The overrun check comes before the write, so the partial file never holds more
                // than expectedSizeBytes; with 100,000 expected and a first read of 131,072 bytes,
                // that chunk is refused unwritten.
                if (received > expectedSizeBytes)
                {
                    throw new DownloadException("the endpoint sent more than the declared " + expectedSizeBytes.ToString(CultureInfo.InvariantCulture) + " bytes");
                }
                target.Write(buffer, 0, read);
                if (progress != null)
                {
                    progress(received, expectedSizeBytes);
                }
            }
        }

        private HttpWebRequest CreateRequest(Uri uri, int timeoutMilliseconds)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.UserAgent = UserAgent;
            request.Timeout = timeoutMilliseconds;
            // Redirects are followed for up to five hops; exceeding that makes GetResponse fail
            // with a WebException.
            request.AllowAutoRedirect = true;
            request.MaximumAutomaticRedirections = 5;
            // NoCacheNoStore sends each request to the server and keeps responses out of the local
            // cache.
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return request;
        }

        /// <summary>
        /// Separates an HTTP error (the server answered) from a transport failure so
        /// the result names the right remediation instead of a generic "Other".
        /// </summary>
        private static string DescribeWebException(WebException ex, string what)
        {
            // The error response is closed once read, so its connection is released.
            using (HttpWebResponse http = ex.Response as HttpWebResponse)
            {
                // A non-null HttpWebResponse means the server answered with an error status;
                // otherwise Status names the transport failure, such as NameResolutionFailure or
                // Timeout.
                if (http != null)
                {
                    return what + " request failed with HTTP " + ((int)http.StatusCode).ToString() + " (" + http.StatusCode.ToString() + ")";
                }
            }
            return what + " request failed: " + ex.Status.ToString() + " (" + ex.Message + ")";
        }
    }
}
