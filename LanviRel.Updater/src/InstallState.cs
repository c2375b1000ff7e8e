/*
 * Holds the record of the installed client release and moves it between memory and a JSON file.
 * Create copies the identifying fields from an UpdateManifest and stamps the current UTC time.
 * Save writes schema version 1 through FileSystemOperations.WriteFileAtomic. Load reads it back,
 * returning null both for a missing file and for an unreadable or invalid one, and sets a reason
 * only in the second case. Load checks the channel name with Channels, the version with
 * ReleaseVersion and the executable path with SafePath.
 */
using System;
using System.Globalization;
using System.IO;

namespace LanviRel.Updater
{
    /// <summary>
    /// The local installation's proof of what is installed, persisted as
    /// state/installed.json.
    /// </summary>
    public sealed class InstallState
    {
        /// <summary>
        /// Load refuses any other schemaVersion, lower or higher, instead of migrating it, and Save
        /// always writes this value.
        /// </summary>
        public const int SupportedSchemaVersion = 1;

        public Channel Channel { get; set; }

        public ReleaseVersion ClientVersion { get; set; }

        public string ReleaseId { get; set; }

        public string PackageSha256 { get; set; }

        public string ExecutablePath { get; set; }

        /// <summary>
        /// Text formatted as yyyy-MM-ddTHH:mm:ssZ in the invariant culture; Load does not parse it
        /// and accepts the field being absent.
        /// </summary>
        public string InstalledAtUtc { get; set; }

        public static InstallState Create(UpdateManifest manifest)
        {
            return new InstallState
            {
                Channel = manifest.Channel,
                ClientVersion = manifest.ClientVersion,
                ReleaseId = manifest.ReleaseId,
                PackageSha256 = manifest.PackageSha256,
                ExecutablePath = manifest.ExecutablePath,
                InstalledAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Reads <paramref name="path"/>. A missing file returns null. An unreadable
        /// or invalid file returns null too, with <paramref name="corruptionReason"/>
        /// set so the caller can log it and then refuse to guess.
        /// </summary>
        public static InstallState Load(string path, out string corruptionReason)
        {
            corruptionReason = null;
            // A missing file leaves corruptionReason null, which is how a caller tells a fresh
            // installation from a damaged state file, since both return null.
            if (!File.Exists(path))
            {
                return null;
            }

            string text;
            try
            {
                text = File.ReadAllText(path, System.Text.Encoding.UTF8);
            }
            catch (IOException error)
            {
                corruptionReason = "unreadable: " + error.Message;
                return null;
            }
            catch (UnauthorizedAccessException error)
            {
                corruptionReason = "unreadable: " + error.Message;
                return null;
            }

            // Parse errors and any JsonException raised by the Require helpers end up as the
            // reason, so a missing or wrongly typed field also yields null.
            try
            {
                System.Collections.Generic.Dictionary<string, object> root = Json.ParseObject(text);

                // Checked first so that fields of an unknown layout are never interpreted.
                long schemaVersion = Json.RequireInteger(root, "schemaVersion");
                if (schemaVersion != SupportedSchemaVersion)
                {
                    corruptionReason = "unsupported schemaVersion " + schemaVersion.ToString(CultureInfo.InvariantCulture);
                    return null;
                }

                Channel channel;
                if (!Channels.TryFromWire(Json.RequireString(root, "channel"), out channel))
                {
                    corruptionReason = "unknown channel";
                    return null;
                }

                ReleaseVersion version;
                if (!ReleaseVersion.TryParse(Json.RequireString(root, "clientVersion"), out version))
                {
                    corruptionReason = "unparseable clientVersion";
                    return null;
                }

                // A path that SafePath refuses as a relative path makes the whole file count as
                // corrupt instead of being loaded.
                string executablePath = Json.RequireString(root, "executablePath");
                string rejection;
                if (!SafePath.IsSafeRelative(executablePath, out rejection))
                {
                    corruptionReason = "unsafe executablePath: " + rejection;
                    return null;
                }

                // PackageSha256 is lower-cased here, so the loaded hash is lowercase whatever case
                // the file used.
                return new InstallState
                {
                    Channel = channel,
                    ClientVersion = version,
                    ReleaseId = Json.RequireString(root, "releaseId"),
                    PackageSha256 = Json.RequireString(root, "packageSha256").ToLowerInvariant(),
                    ExecutablePath = executablePath,
                    InstalledAtUtc = Json.OptionalString(root, "installedAtUtc", null)
                };
            }
            catch (JsonException error)
            {
                corruptionReason = error.Message;
                return null;
            }
        }

        /// <summary>Writes the state through a temporary file so a crash never leaves a torn file.</summary>
        public void Save(string path)
        {
            // Fields are written in a fixed order, with Json.Quote escaping each string value.
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("{\n");
            builder.Append("  \"schemaVersion\": ").Append(Json.Number(SupportedSchemaVersion)).Append(",\n");
            builder.Append("  \"channel\": ").Append(Json.Quote(Channels.ToWire(Channel))).Append(",\n");
            builder.Append("  \"clientVersion\": ").Append(Json.Quote(ClientVersion.ToString())).Append(",\n");
            builder.Append("  \"releaseId\": ").Append(Json.Quote(ReleaseId)).Append(",\n");
            builder.Append("  \"packageSha256\": ").Append(Json.Quote(PackageSha256)).Append(",\n");
            builder.Append("  \"executablePath\": ").Append(Json.Quote(ExecutablePath)).Append(",\n");
            // A null InstalledAtUtc is written as an empty string, so the field is always present
            // in the file.
            builder.Append("  \"installedAtUtc\": ").Append(Json.Quote(InstalledAtUtc ?? string.Empty)).Append("\n");
            builder.Append("}\n");

            FileSystemOperations.WriteFileAtomic(path, builder.ToString());
        }
    }
}
