/*
 * Turns the text of a launcher release manifest into a validated LauncherManifest, or throws
 * LauncherManifestException with a reason. Parse reads the document through Json, then checks each
 * field in turn: schema version, channel, launcher version, release id, package URL, size and
 * hash, entrypoint, and finally the required flag and optional fields. It converts every
 * JsonException, whether from parsing or from a typed accessor, into LauncherManifestException, so
 * callers catch a single type. The package URL is judged by the caller's PackageOriginPolicy, and
 * the channel must equal the one the caller expects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanviRel.Updater
{
    /// <summary>
    /// The launcher's own update story. A game update replaces files the running
    /// process can be told to stop; a launcher update cannot stop itself. So the
    /// update is prepared while the current launcher runs normally and then
    /// finished by a separate helper, which relaunches the new launcher when it is
    /// done.
    ///
    /// <para>The update never deletes files it did not put there.</para>
    /// </summary>
    public sealed class LauncherManifest
    {
        /// <summary>The one manifest layout this launcher understands.</summary>
        public const int SupportedSchemaVersion = 1;

        /// <summary>The largest launcher package accepted; anything beyond this is wrong or hostile.</summary>
        public const long MaxPackageSizeBytes = 256L * 1024L * 1024L;

        /// <summary>
        /// Every property has a private setter and the constructor is private, so only Parse fills
        /// a manifest in and callers can only read it.
        /// </summary>
        public int SchemaVersion { get; private set; }
        public Channel Channel { get; private set; }
        public ReleaseVersion LauncherVersion { get; private set; }
        public string ReleaseId { get; private set; }
        public string PackageUrl { get; private set; }
        public long PackageSizeBytes { get; private set; }
        public string PackageSha256 { get; private set; }
        /// <summary>The executable the relaunched launcher starts. Always <c>LanviRel.exe</c> in v1.</summary>
        public string Entrypoint { get; private set; }
        public bool Required { get; private set; }
        public string ReleasedAt { get; private set; }
        public string NotesUrl { get; private set; }
        public string GitSha { get; private set; }

        private LauncherManifest() { }

        /// <summary>
        /// A null packagePolicy throws ArgumentNullException before any parsing; null documentText
        /// fails inside Json.ParseObject as "empty document" and surfaces as
        /// LauncherManifestException.
        /// </summary>
        public static LauncherManifest Parse(string documentText, Channel expectedChannel, PackageOriginPolicy packagePolicy)
        {
            if (packagePolicy == null)
            {
                throw new ArgumentNullException("packagePolicy");
            }

            Dictionary<string, object> doc;
            try
            {
                doc = Json.ParseObject(documentText);
            }
            catch (JsonException ex)
            {
                throw new LauncherManifestException(ex.Message);
            }

            LauncherManifest manifest = new LauncherManifest();
            try
            {
                // RequireInteger also accepts a decimal with no fraction, so a value read as 1.0
                // passes as 1, while 1.5 is rejected as not a whole number.
                long schemaVersion = Json.RequireInteger(doc, "schemaVersion");
                if (schemaVersion != SupportedSchemaVersion)
                {
                    throw new LauncherManifestException("unsupported schemaVersion "
                        + schemaVersion.ToString(CultureInfo.InvariantCulture)
                        + " (this launcher understands " + SupportedSchemaVersion + ")");
                }

                // The cast cannot overflow because the value has just been checked equal to
                // SupportedSchemaVersion.
                manifest.SchemaVersion = (int)schemaVersion;

                string channelText = Json.RequireString(doc, "channel");
                Channel channel;
                if (!Channels.TryFromWire(channelText, out channel))
                {
                    throw new LauncherManifestException("unknown channel '" + channelText + "'");
                }

                if (channel != expectedChannel)
                {
                    // A launcher must never switch itself to another channel: a
                    // test launcher that has been told to take the live release is
                    // not testing anything.
                    throw new LauncherManifestException("channel mismatch: this launcher is '"
                        + Channels.ToWire(expectedChannel) + "' but the launcher release is for '" + Channels.ToWire(channel) + "'");
                }

                manifest.Channel = channel;

                string launcherVersionText = Json.RequireString(doc, "launcherVersion");
                ReleaseVersion launcherVersion;
                if (!ReleaseVersion.TryParse(launcherVersionText, out launcherVersion))
                {
                    throw new LauncherManifestException("launcherVersion '" + launcherVersionText + "' is not MAJOR.MINOR.PATCH");
                }

                manifest.LauncherVersion = launcherVersion;
                // Prepare later builds the download file name and the transaction id from this
                // value, so it is restricted to a small character set here.
                manifest.ReleaseId = ValidateReleaseId(Json.RequireString(doc, "releaseId"));

                Dictionary<string, object> package = Json.RequireObject(doc, "package");
                Uri packageUri;
                if (!Uri.TryCreate(Json.RequireString(package, "url"), UriKind.Absolute, out packageUri))
                {
                    throw new LauncherManifestException("package.url is not an absolute URL");
                }

                string refusal;
                if (!packagePolicy.IsAllowed(packageUri, out refusal))
                {
                    throw new LauncherManifestException("package.url refused: " + refusal);
                }

                // AbsoluteUri is stored instead of the raw text, so later code always sees the
                // normalised form that passed the policy check.
                manifest.PackageUrl = packageUri.AbsoluteUri;

                long size = Json.RequireInteger(package, "sizeBytes");
                // The accepted range is 1 to 268435456 bytes; zero or a negative size is refused
                // before the ceiling is checked.
                if (size <= 0)
                {
                    throw new LauncherManifestException("package.sizeBytes must be positive");
                }

                if (size > MaxPackageSizeBytes)
                {
                    throw new LauncherManifestException("package.sizeBytes exceeds the "
                        + MaxPackageSizeBytes + " byte ceiling");
                }

                manifest.PackageSizeBytes = size;
                manifest.PackageSha256 = ValidateSha256(Json.RequireString(package, "sha256"));

                string entrypoint = Json.RequireString(doc, "entrypoint");
                // The comparison ignores case, but the canonical constant is stored, so
                // "lanvirel.exe" is recorded as "LanviRel.exe".
                if (!string.Equals(entrypoint, LauncherOwnership.EntrypointFileName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new LauncherManifestException("entrypoint must be '" + LauncherOwnership.EntrypointFileName + "', not '" + entrypoint + "'");
                }

                manifest.Entrypoint = LauncherOwnership.EntrypointFileName;
                // Has treats a JSON null the same as an absent key, so "required": null is refused
                // here. Because presence is checked first, the false fallback below is never used,
                // and a non-boolean value still throws from OptionalBool.
                if (!Json.Has(doc, "required"))
                {
                    throw new LauncherManifestException("missing required field 'required'");
                }
                manifest.Required = Json.OptionalBool(doc, "required", false);
                // releasedAt and gitSha are only checked to be strings when present; a missing or
                // null value becomes null.
                manifest.ReleasedAt = Json.OptionalString(doc, "releasedAt", null);
                manifest.NotesUrl = ValidateOptionalUrl(Json.OptionalString(doc, "notesUrl", null));
                manifest.GitSha = Json.OptionalString(doc, "gitSha", null);
            }
            catch (JsonException ex)
            {
                throw new LauncherManifestException(ex.Message);
            }

            return manifest;
        }

        private static string ValidateReleaseId(string releaseId)
        {
            // Length counts UTF-16 characters; an empty id or one of 101 characters is refused.
            if (releaseId.Length == 0 || releaseId.Length > 100)
            {
                throw new LauncherManifestException("releaseId must be 1..100 characters");
            }

            foreach (char c in releaseId)
            {
                // Only ASCII letters, digits and . - _ + are allowed; for example "1.2.0+build_7"
                // passes, while a space or a slash fails.
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '.' || c == '-' || c == '_' || c == '+';
                if (!ok)
                {
                    throw new LauncherManifestException("releaseId contains an unsupported character");
                }
            }

            return releaseId;
        }

        private static string ValidateSha256(string hex)
        {
            if (hex.Length != 64)
            {
                throw new LauncherManifestException("package.sha256 must be 64 hex characters");
            }

            foreach (char c in hex)
            {
                // Upper-case hex digits are accepted here and normalised when returned.
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok)
                {
                    throw new LauncherManifestException("package.sha256 is not hexadecimal");
                }
            }

            // Lower-casing means that a digest supplied as "ABCD..." is stored as "abcd...", so
            // later comparisons see a single spelling.
            return hex.ToLowerInvariant();
        }

        private static string ValidateOptionalUrl(string url)
        {
            // An empty string is treated like an absent field and stored as null, not rejected.
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                throw new LauncherManifestException("notesUrl is not an absolute URL");
            }

            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            {
                throw new LauncherManifestException("notesUrl must be http or https");
            }

            return uri.AbsoluteUri;
        }
    }

    /// <summary>Any launcher manifest failure, with a message safe to show a player.</summary>
    public sealed class LauncherManifestException : Exception
    {
        public LauncherManifestException(string message) : base(message) { }
    }
}
