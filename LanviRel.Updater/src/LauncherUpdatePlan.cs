/*
 * Turns the update journal to and from JSON text. Load reads a file into a plan and returns null
 * for a missing file, an undefined state name, or a JSON, I/O or access failure. Save writes every
 * property back in a fixed key order. The state travels as its enum name, so both copies of the
 * enum need the same member names. The three lists start empty so that a fresh plan can be saved
 * without setting them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LanviRel.Updater
{
    /// <summary>
    /// The journal of one launcher self-update, state/launcher-update.json: written by the
    /// launcher when the update is staged, carried out and advanced by the helper. Compiled into
    /// both, which each have their own copy of <see cref="LauncherUpdateState"/>, so the state
    /// is saved by name.
    /// </summary>
    public sealed class LauncherUpdatePlan
    {
        /// <summary>How long the helper waits for the new launcher's startup marker.</summary>
        private const int StartupProofTimeoutSeconds = 30;

        /// <summary>
        /// Every file read by Load must carry this key, as must state, launcherVersion,
        /// installRoot, stagingDirectory, backupDirectory and markerPath; the other keys are read
        /// as optional.
        /// </summary>
        public string TransactionId { get; set; }
        public LauncherUpdateState State { get; set; }
        public string LauncherVersion { get; set; }
        public string ReleaseId { get; set; }
        public string InstallRoot { get; set; }
        public string StagingDirectory { get; set; }
        public string BackupDirectory { get; set; }
        public string MarkerPath { get; set; }
        public string CreatedAtUtc { get; set; }
        public string PreviousVersion { get; set; }
        public string PreviousReleaseId { get; set; }
        public IList<string> Files { get; set; }
        public IList<string> ObsoleteFiles { get; set; }
        public IList<string> PreviousFiles { get; set; }
        /// <summary>
        /// Load leaves this at 0 when the file has no mainProcessId.
        /// </summary>
        public int MainProcessId { get; set; }

        /// <summary>
        /// Always the compiled 30 seconds; the journal has no key that can change it.
        /// </summary>
        public int EffectiveStartupProofTimeoutSeconds
        {
            get { return StartupProofTimeoutSeconds; }
        }

        public LauncherUpdatePlan()
        {
            // Save calls Count on each list, so a plan built with this constructor can be saved
            // before any list is filled.
            Files = new List<string>();
            ObsoleteFiles = new List<string>();
            PreviousFiles = new List<string>();
        }

        /// <summary>Null for a missing or unreadable plan.</summary>
        public static LauncherUpdatePlan Load(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                Dictionary<string, object> doc = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                // Enum.IsDefined with a string matches member names exactly and case-sensitively,
                // so a numeric text such as "1" or a differently cased name is refused here
                // instead of reaching Enum.Parse.
                string state = Json.RequireString(doc, "state");
                if (!Enum.IsDefined(typeof(LauncherUpdateState), state))
                {
                    return null;
                }
                return new LauncherUpdatePlan
                {
                    TransactionId = Json.RequireString(doc, "transactionId"),
                    State = (LauncherUpdateState)Enum.Parse(typeof(LauncherUpdateState), state),
                    LauncherVersion = Json.RequireString(doc, "launcherVersion"),
                    ReleaseId = Json.OptionalString(doc, "releaseId", null),
                    InstallRoot = Json.RequireString(doc, "installRoot"),
                    StagingDirectory = Json.RequireString(doc, "stagingDirectory"),
                    BackupDirectory = Json.RequireString(doc, "backupDirectory"),
                    MarkerPath = Json.RequireString(doc, "markerPath"),
                    CreatedAtUtc = Json.OptionalString(doc, "createdAtUtc", null),
                    PreviousVersion = Json.OptionalString(doc, "previousVersion", null),
                    PreviousReleaseId = Json.OptionalString(doc, "previousReleaseId", null),
                    Files = Json.OptionalStringArray(doc, "files"),
                    ObsoleteFiles = Json.OptionalStringArray(doc, "obsoleteFiles"),
                    PreviousFiles = Json.OptionalStringArray(doc, "previousFiles"),
                    MainProcessId = (int)Json.OptionalInteger(doc, "mainProcessId", 0)
                };
            }
            catch (JsonException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the file in place, creating its folder if needed. Null text properties become
        /// JSON null, which Load accepts only for the optional keys.
        /// </summary>
        public void Save(string path)
        {
            StringBuilder builder = new StringBuilder("{\n");
            AppendText(builder, "transactionId", TransactionId);
            AppendText(builder, "state", State.ToString());
            AppendText(builder, "launcherVersion", LauncherVersion);
            AppendText(builder, "releaseId", ReleaseId);
            AppendText(builder, "installRoot", InstallRoot);
            AppendText(builder, "stagingDirectory", StagingDirectory);
            AppendText(builder, "backupDirectory", BackupDirectory);
            AppendText(builder, "markerPath", MarkerPath);
            AppendText(builder, "createdAtUtc", CreatedAtUtc);
            AppendText(builder, "previousVersion", PreviousVersion);
            AppendText(builder, "previousReleaseId", PreviousReleaseId);
            AppendList(builder, "files", Files);
            AppendList(builder, "obsoleteFiles", ObsoleteFiles);
            AppendList(builder, "previousFiles", PreviousFiles);
            // mainProcessId goes last because it is the one entry written without a trailing
            // comma. Every helper line ends in ",\n", so the object stays valid JSON only while
            // this line closes it.
            builder.Append("  \"mainProcessId\": ").Append(Json.Number(MainProcessId)).Append("\n}\n");

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with '{'.
            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
        }

        private static void AppendText(StringBuilder builder, string key, string value)
        {
            // For example, key "releaseId" with a null value appends the line   "releaseId": null,
            // and a non-null value is quoted and escaped by Json.Quote.
            builder.Append("  \"").Append(key).Append("\": ").Append(value == null ? "null" : Json.Quote(value)).Append(",\n");
        }

        private static void AppendList(StringBuilder builder, string key, IList<string> values)
        {
            // For example, the list ["a.dll", "b.dll"] becomes   "files": ["a.dll", "b.dll"],  and
            // an empty list becomes "files": [],.
            builder.Append("  \"").Append(key).Append("\": [");
            for (int i = 0; i < values.Count; i++)
            {
                builder.Append(i == 0 ? "" : ", ").Append(Json.Quote(values[i]));
            }
            builder.Append("],\n");
        }
    }
}
