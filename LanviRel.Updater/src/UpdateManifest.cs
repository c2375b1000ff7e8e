/*
 * Parses one channel manifest from JSON text into an object whose properties can only be set here,
 * and rejects the whole manifest on the first defect. Parse reads each field through the Json
 * helpers, checks its type and range, and runs the URL, digest and id values through the private
 * validators. Each validator either returns a canonical value or throws ManifestException. Any
 * JsonException raised while reading is rewrapped, so callers deal with ManifestException alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanviRel.Updater
{
    /// <summary>
    /// The channel manifest: the single file that says "this channel is now
    /// at release X, get it from here, check it is this".
    ///
    /// <para>
    /// The manifest itself is not integrity protected. Its fields are treated
    /// as claims: present, typed, bounds-checked, and — where it names a path
    /// or a URL — proven safe before anything else consults it.
    /// </para>
    /// </summary>
    public sealed class UpdateManifest
    {
        /// <summary>The only schema version this launcher understands.</summary>
        public const int SupportedSchemaVersion = 1;

        /// <summary>Hostile-server cap on the download.</summary>
        public const long MaxPackageSizeBytes = 8L * 1024 * 1024 * 1024;

        /// <summary>
        /// Setters are private, so these values are fixed once Parse returns and only Parse ever
        /// assigns them.
        /// </summary>
        public int SchemaVersion { get; private set; }
        public Channel Channel { get; private set; }
        public ReleaseVersion ClientVersion { get; private set; }
        public string ReleaseId { get; private set; }
        public string PackageUrl { get; private set; }
        public long PackageSizeBytes { get; private set; }
        public string PackageSha256 { get; private set; }
        public string ExecutablePath { get; private set; }
        public bool Required { get; private set; }
        public ReleaseVersion MinLauncherVersion { get; private set; }
        public bool AllowDowngrade { get; private set; }
        public IList<string> AdditionalPreservedPaths { get; private set; }
        public string ReleasedAt { get; private set; }
        public string NotesUrl { get; private set; }
        public string GitSha { get; private set; }

        /// <summary>
        /// Private, so every instance comes from Parse and has passed all of its checks.
        /// </summary>
        private UpdateManifest() { }

        /// <summary>
        /// Parses manifest text, enforcing the schema and every safety bound.
        /// Throws <see cref="ManifestException"/> on any defect: a manifest is
        /// either fully understood or not used.
        /// </summary>
        public static UpdateManifest Parse(string documentText, Channel expectedChannel,
            PackageOriginPolicy packagePolicy)
        {
            if (packagePolicy == null) throw new ArgumentNullException("packagePolicy");

            Dictionary<string, object> doc;
            try
            {
                // A malformed document becomes a ManifestException here, so callers handle one
                // exception type for both syntax and content errors.
                doc = Json.ParseObject(documentText);
            }
            catch (JsonException ex)
            {
                throw new ManifestException(ex.Message);
            }

            UpdateManifest m = new UpdateManifest();
            // Any JsonException from the field helpers below is rewrapped by the catch at the end
            // of this block.
            try
            {
                // --- schemaVersion: integral, exactly the supported value. ---
                long schema = Json.RequireInteger(doc, "schemaVersion");
                // The check runs on the long before the cast below, so an out-of-range value such
                // as 4294967297 is refused here. In an unchecked context the cast would have
                // truncated it to 1.
                if (schema != SupportedSchemaVersion)
                {
                    throw new ManifestException("unsupported schemaVersion " + schema.ToString(CultureInfo.InvariantCulture) +
                        " (this launcher understands " + SupportedSchemaVersion + ")");
                }
                m.SchemaVersion = (int)schema;

                // --- channel: known, and the one this launcher serves. ---
                string channelWire = Json.RequireString(doc, "channel");
                Channel channel;
                // The wire name must map to a known Channel, and that channel must equal the one
                // the caller serves.
                if (!Channels.TryFromWire(channelWire, out channel))
                {
                    throw new ManifestException("unknown channel '" + channelWire + "'");
                }
                if (channel != expectedChannel)
                {
                    throw new ManifestException("channel mismatch: this launcher is '" +
                        Channels.ToWire(expectedChannel) + "' but the manifest is for '" +
                        Channels.ToWire(channel) + "'");
                }
                m.Channel = channel;

                // --- versions. ---
                string clientText = Json.RequireString(doc, "clientVersion");
                ReleaseVersion client;
                if (!ReleaseVersion.TryParse(clientText, out client))
                {
                    throw new ManifestException("clientVersion '" + clientText + "' is not MAJOR.MINOR.PATCH");
                }
                m.ClientVersion = client;

                // Returns the id unchanged once its length and character set pass.
                m.ReleaseId = ValidateReleaseId(Json.RequireString(doc, "releaseId"));

                // --- package: URL + size + digest. ---
                Dictionary<string, object> package = Json.RequireObject(doc, "package");
                // The stored URL is the parsed absolute form, and only after the package policy
                // has accepted it.
                m.PackageUrl = ValidatePackageUrl(Json.RequireString(package, "url"), packagePolicy);

                long size = Json.RequireInteger(package, "sizeBytes");
                // Accepted range is 1 to MaxPackageSizeBytes (8589934592). Zero, negatives and
                // 8589934593 all throw.
                if (size <= 0)
                {
                    throw new ManifestException("package.sizeBytes must be positive");
                }
                if (size > MaxPackageSizeBytes)
                {
                    throw new ManifestException("package.sizeBytes exceeds the " +
                        MaxPackageSizeBytes + " byte ceiling");
                }
                m.PackageSizeBytes = size;
                // Stored in lower case, which gives a single form to log and compare.
                m.PackageSha256 = ValidateSha256(Json.RequireString(package, "sha256"));

                // --- executablePath: archive-relative, inside the package. ---
                string executable = Json.RequireString(doc, "executablePath");
                string executableProblem;
                // The path must pass SafePath before the suffix test. It is kept exactly as
                // written, without the slash normalization applied to preserved paths.
                if (!SafePath.IsSafeRelative(executable, out executableProblem))
                {
                    throw new ManifestException("executablePath is unsafe: " + executableProblem);
                }
                // Case-insensitive, so "bin/Game.EXE" is accepted.
                if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ManifestException("executablePath must name a .exe");
                }
                m.ExecutablePath = executable;

                // --- required: mandatory, because a missing safety flag is not "false". ---
                if (!Json.Has(doc, "required"))
                {
                    throw new ManifestException("missing required field 'required'");
                }
                // Presence was checked above, so a manifest that omits the field never gets here
                // with the false default.
                m.Required = Json.OptionalBool(doc, "required", false);

                // When the field is absent, MinLauncherVersion stays null, and UpdatePlanner
                // treats null as no minimum.
                if (Json.Has(doc, "minLauncherVersion"))
                {
                    string minLauncher = Json.RequireString(doc, "minLauncherVersion");
                    ReleaseVersion parsedMin;
                    if (!ReleaseVersion.TryParse(minLauncher, out parsedMin))
                    {
                        throw new ManifestException("minLauncherVersion '" + minLauncher + "' is not MAJOR.MINOR.PATCH");
                    }
                    m.MinLauncherVersion = parsedMin;
                }
                m.AllowDowngrade = Json.OptionalBool(doc, "allowDowngrade", false);

                List<string> additional = new List<string>();
                // Each entry must be a safe relative path, and backslashes become forward slashes,
                // so "saves\\slot1" is stored as "saves/slot1". The list is always assigned, so it
                // is never null after a successful Parse.
                foreach (string raw in Json.OptionalStringArray(doc, "additionalPreservedPaths"))
                {
                    string problem;
                    if (!SafePath.IsSafeRelative(raw, out problem))
                    {
                        throw new ManifestException("additionalPreservedPaths entry '" + raw +
                            "' is unsafe: " + problem);
                    }
                    additional.Add(raw.Replace('\\', '/'));
                }
                m.AdditionalPreservedPaths = additional;

                // --- optional display fields ---
                m.ReleasedAt = Json.OptionalString(doc, "releasedAt", null);
                // An absent or empty notesUrl becomes null. Any other value must be an absolute
                // http or https URL.
                m.NotesUrl = ValidateOptionalUrl(Json.OptionalString(doc, "notesUrl", null));
                m.GitSha = Json.OptionalString(doc, "gitSha", null);
            }
            catch (JsonException ex)
            {
                throw new ManifestException(ex.Message);
            }

            return m;
        }

        /// <summary>
        /// Accepts 1 to 100 characters drawn only from ASCII letters, digits and ". - _ +".
        /// Non-ASCII letters such as 'é' fail because the ranges are explicit. UpdateSession builds
        /// the package file name from this id.
        /// </summary>
        private static string ValidateReleaseId(string releaseId)
        {
            if (releaseId.Length == 0 || releaseId.Length > 100)
            {
                throw new ManifestException("releaseId must be 1..100 characters");
            }
            foreach (char c in releaseId)
            {
                bool safe = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                    (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_' || c == '+';
                if (!safe)
                {
                    throw new ManifestException("releaseId contains an unsupported character");
                }
            }
            return releaseId;
        }

        /// <summary>
        /// Requires exactly 64 characters, each 0-9, a-f or A-F. UpdateSession takes the first 12
        /// of these for its log line, which relies on this length.
        /// </summary>
        private static string ValidateSha256(string hex)
        {
            if (hex.Length != 64)
            {
                throw new ManifestException("package.sha256 must be 64 hex characters");
            }
            foreach (char c in hex)
            {
                bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!isHex)
                {
                    throw new ManifestException("package.sha256 is not hexadecimal");
                }
            }
            // Canonical form: lower case.
            return hex.ToLowerInvariant();
        }

        /// <summary>
        /// The URL must parse as absolute before the origin policy sees it. The policy's refusal
        /// text is carried into the exception message.
        /// </summary>
        private static string ValidatePackageUrl(string url, PackageOriginPolicy policy)
        {
            Uri parsed;
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed))
            {
                throw new ManifestException("package.url is not an absolute URL");
            }
            string refusal;
            if (!policy.IsAllowed(parsed, out refusal))
            {
                throw new ManifestException("package.url refused: " + refusal);
            }
            return parsed.AbsoluteUri;
        }

        private static string ValidateOptionalUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            Uri parsed;
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed))
            {
                throw new ManifestException("notesUrl is not an absolute URL");
            }
            if (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)
            {
                throw new ManifestException("notesUrl must be http or https");
            }
            return parsed.AbsoluteUri;
        }
    }

    /// <summary>The manifest failed a bound, a type, or a safety rule.</summary>
    public sealed class ManifestException : Exception
    {
        /// <summary>
        /// Carries only a message. Parse throws it for every rejection, including rewrapped JSON
        /// errors.
        /// </summary>
        public ManifestException(string message) : base(message) { }
    }
}
