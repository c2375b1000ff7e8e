using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LanviRel.Updater
{
    /// <summary>
    /// A required update the launcher has been told about, persisted as
    /// state/required-update.json, so that play stays blocked while the service cannot be
    /// reached and the installed client has not reached it.
    /// </summary>
    public sealed class RequiredUpdateState
    {
        public const int SupportedSchemaVersion = 1;

        public Channel Channel { get; private set; }
        public ReleaseVersion ClientVersion { get; private set; }
        public string ReleaseId { get; private set; }

        /// <summary>A record exists but cannot be read; it is never satisfied.</summary>
        public bool IsUnreadable { get; private set; }

        private string _unreadableReason;

        public static RequiredUpdateState FromManifest(UpdateManifest manifest)
        {
            return new RequiredUpdateState
            {
                Channel = manifest.Channel,
                ClientVersion = manifest.ClientVersion,
                ReleaseId = manifest.ReleaseId
            };
        }

        /// <summary>Written through a temporary file like <see cref="InstallState"/>.</summary>
        public void Save(string path)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("{\n");
            builder.Append("  \"schemaVersion\": ").Append(Json.Number(SupportedSchemaVersion)).Append(",\n");
            builder.Append("  \"channel\": ").Append(Json.Quote(Channels.ToWire(Channel))).Append(",\n");
            builder.Append("  \"clientVersion\": ").Append(Json.Quote(ClientVersion.ToString())).Append(",\n");
            builder.Append("  \"releaseId\": ").Append(Json.Quote(ReleaseId)).Append("\n");
            builder.Append("}\n");
            FileSystemOperations.WriteFileAtomic(path, builder.ToString());
        }

        public static void Clear(string path)
        {
            FileSystemOperations.DeleteFileIfExists(path);
        }

        /// <summary>
        /// Null when there is no record or it is for another channel; a record that cannot be
        /// read comes back with <see cref="IsUnreadable"/> set.
        /// </summary>
        public static RequiredUpdateState Load(string path, Channel channel)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                Dictionary<string, object> doc = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                Channel recorded;
                ReleaseVersion version;
                if (Json.RequireInteger(doc, "schemaVersion") != SupportedSchemaVersion
                    || !Channels.TryFromWire(Json.RequireString(doc, "channel"), out recorded)
                    || !ReleaseVersion.TryParse(Json.RequireString(doc, "clientVersion"), out version))
                {
                    return Unreadable("unsupported schema, channel or clientVersion");
                }
                if (recorded != channel)
                {
                    return null;
                }
                return new RequiredUpdateState
                {
                    Channel = recorded,
                    ClientVersion = version,
                    ReleaseId = Json.RequireString(doc, "releaseId")
                };
            }
            catch (JsonException ex)
            {
                return Unreadable(ex.Message);
            }
            catch (IOException ex)
            {
                return Unreadable(ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return Unreadable(ex.Message);
            }
        }

        private static RequiredUpdateState Unreadable(string reason)
        {
            return new RequiredUpdateState { IsUnreadable = true, _unreadableReason = reason };
        }

        /// <summary>Met by an installed client on the same channel at the required version or newer.</summary>
        public bool IsSatisfiedBy(InstallState installed)
        {
            return !IsUnreadable && installed != null && installed.Channel == Channel
                && installed.ClientVersion.CompareTo(ClientVersion) >= 0;
        }

        public string Describe()
        {
            if (IsUnreadable)
            {
                return "A required update is recorded, but the record cannot be read (" + _unreadableReason + ").";
            }
            return "LanviRel " + ClientVersion + " (release " + ReleaseId + ") is required before playing.";
        }
    }
}
