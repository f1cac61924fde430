using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using AllfathersEye.Twitch;

namespace AllfathersEye.Points
{
    /// <summary>
    /// Reads and writes the file that holds <see cref="PointLedger"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One file per channel, so one channel's wallets never appear in another's world.
    /// </para>
    /// <para>
    /// Rolling backups because this file is MONEY. <c>BackupCount</c> sets how many to
    /// keep; the oldest is overwritten in a cycle, so the worst case on a disk is that
    /// many bounded files.
    /// </para>
    /// </remarks>
    public static class PointFile
    {
        /// <summary>
        /// Older copies kept beside the file.
        /// </summary>
        public const int BackupCount = 5;

        /// <summary>The folder the files live in, set by the caller.</summary>
        public static string Directory { get; set; }

        /// <summary>
        /// Where one channel's wallets are kept, or null when no file exists for it,
        /// because the name contained nothing that could make one.
        /// </summary>
        public static string PathFor(string channel)
        {
            if (string.IsNullOrEmpty(Directory)) return null;
            string safe = SafeChannel(channel);
            // A name with no allowed characters, such as "!!!", has no file. Load then returns an
            // empty ledger and Save throws.
            if (safe.Length == 0) return null;
            return Path.Combine(Directory, "quabevan.AllfathersEye.points." + safe + ".json");
        }

        // -------------------------------------------------------------- load --------

        public static PointLedger Load(string channel, Action<string> log)
        {
            PointLedger ledger = new PointLedger();
            string path = PathFor(channel);
            // With no path nothing is read, and the caller gets an empty ledger.
            if (path == null) return ledger;

            // The newest file first, and every older copy after it.
            if (TryRead(path, ledger, log)) return ledger;

            // Backups are tried newest first: .1.bak holds the previous save.
            for (int number = 1; number <= BackupCount; number++)
            {
                string backup = path + "." + number.ToString(CultureInfo.InvariantCulture) + ".bak";
                if (!File.Exists(backup)) continue;
                if (!TryRead(backup, ledger, log)) continue;
                Say(log, "Points for " + channel + " were restored from backup " + number +
                         " because the current file could not be read.");
                return ledger;
            }

            // The warning is given only when a file existed. A missing file is a first run, not a
            // loss.
            if (File.Exists(path))
            {
                Say(log, "Could not read the points file for " + channel + ", nor any backup. Starting empty.");
            }
            return ledger;
        }

        // -------------------------------------------------------------- save --------

        public static void Save(string channel, PointLedger ledger)
        {
            if (ledger == null) throw new ArgumentNullException("ledger");
            string path = PathFor(channel);
            if (path == null) throw new InvalidOperationException("PointFile.Directory is not set");

            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder) && !System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }

            // The full text goes to a temp file first, so a failure while writing leaves the
            // current file untouched.
            string temp = path + ".tmp";
            File.WriteAllText(temp, Serialize(channel, ledger), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // Rotating before the replace leaves the previous save in .1.bak.
                RotateBackups(path);
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
            // The ledger is marked clean only once the file is in place. An exception above leaves
            // it dirty, so a later save tries again.
            ledger.MarkClean();
        }

        private static void RotateBackups(string path)
        {
            try
            {
                // Order matters: the oldest is deleted, then 4 moves to 5, 3 to 4, down to 1 to 2,
                // and the current file is copied to 1. At most BackupCount copies remain.
                string oldest = path + "." + BackupCount.ToString(CultureInfo.InvariantCulture) + ".bak";
                if (File.Exists(oldest)) File.Delete(oldest);
                for (int number = BackupCount - 1; number >= 1; number--)
                {
                    string from = path + "." + number.ToString(CultureInfo.InvariantCulture) + ".bak";
                    if (!File.Exists(from)) continue;
                    string to = path + "." + (number + 1).ToString(CultureInfo.InvariantCulture) + ".bak";
                    // File.Move throws if the target already exists.
                    if (File.Exists(to)) File.Delete(to);
                    File.Move(from, to);
                }
                // Copied, not moved, because File.Replace below needs the current file still in
                // place.
                File.Copy(path, path + ".1.bak", true);
            }
            catch (Exception)
            {
                // A backup that could not be made must not stop the points being saved.
            }
        }

        // -------------------------------------------------------------- text --------

        public static string Serialize(string channel, PointLedger ledger)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"_comment\": \"Allfather's Eye viewer points. Edit only while Valheim is closed.\",\n");
            sb.Append("  \"channel\": \"").Append(Json.Escape(channel ?? "")).Append("\",\n");
            sb.Append("  \"saved_utc\": \"").Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append("\",\n");
            sb.Append("  \"viewers\": [\n");
            bool first = true;
            foreach (ViewerAccount account in ledger.Accounts)
            {
                if (!first) sb.Append(",\n");
                first = false;
                sb.Append("    {");
                sb.Append("\"login\": \"").Append(Json.Escape(account.Login)).Append("\"");
                sb.Append(", \"name\": \"").Append(Json.Escape(account.DisplayName)).Append("\"");
                sb.Append(", \"points\": ").Append(account.Points.ToString(CultureInfo.InvariantCulture));
                AppendTime(sb, "last_message", account.LastMessageUtc);
                AppendTime(sb, "last_bonus", account.LastChatBonusUtc);
                AppendTime(sb, "last_presence", account.LastPresencePayUtc);
                AppendTime(sb, "last_seen", account.LastSeenUtc);
                AppendTime(sb, "follow_paid", account.FollowPaidUtc);
                sb.Append("}");
            }
            // A newline is added only after a last entry, so an empty list is written as "[\n  ]".
            if (!first) sb.Append("\n");
            sb.Append("  ]\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Adds whatever is in <paramref name="text"/> to <paramref name="into"/>.
        /// An entry with the same login as an existing one replaces it.
        /// </summary>
        public static bool TryDeserialize(string text, PointLedger into)
        {
            if (into == null) return false;
            if (string.IsNullOrEmpty(text)) return false;

            List<Dictionary<string, string>> rows = Json.ParseObjectArray(text, "viewers");
            if (rows == null) return false;
            // A file with no viewers array at all is not one of ours.
            if (rows.Count == 0 && text.IndexOf("\"viewers\"", StringComparison.Ordinal) < 0) return false;

            for (int i = 0; i < rows.Count; i++)
            {
                Dictionary<string, string> row = rows[i];
                string login = PointLedger.Normalize(Json.Get(row, "login"));
                // Rows with no usable login are dropped.
                if (login.Length == 0) continue;

                ViewerAccount account = new ViewerAccount
                {
                    Login = login,
                    DisplayName = Json.Get(row, "name"),
                    Points = Json.GetInt(row, "points", 0),
                    LastMessageUtc = ReadTime(row, "last_message"),
                    LastChatBonusUtc = ReadTime(row, "last_bonus"),
                    LastPresencePayUtc = ReadTime(row, "last_presence"),
                    LastSeenUtc = ReadTime(row, "last_seen"),
                    FollowPaidUtc = ReadTime(row, "follow_paid"),
                };
                // Put clamps the points and overwrites an entry with the same login, so a later
                // duplicate row wins.
                into.Put(account);
            }
            // This also clears any unsaved changes that were in the ledger before loading.
            into.MarkClean();
            return true;
        }

        // ----------------------------------------------------------- helpers --------

        private static bool TryRead(string path, PointLedger into, Action<string> log)
        {
            if (!File.Exists(path)) return false;
            try
            {
                // Any exception counts as unreadable, so Load falls through to the backups.
                return TryDeserialize(File.ReadAllText(path, Encoding.UTF8), into);
            }
            catch (Exception e)
            {
                Say(log, "Could not read " + Path.GetFileName(path) + ": " + e.Message);
                return false;
            }
        }

        private static void AppendTime(StringBuilder sb, string key, DateTime value)
        {
            // MinValue means "never" and is left out. ReadTime turns a missing key back into
            // MinValue, so it survives a save and load.
            if (value == DateTime.MinValue) return;
            sb.Append(", \"").Append(key).Append("\": \"").Append(value.ToString("o", CultureInfo.InvariantCulture)).Append("\"");
        }

        /// <summary>Missing or unparseable is the same as never; the future is clamped to now.</summary>
        private static DateTime ReadTime(Dictionary<string, string> row, string key)
        {
            string text = Json.Get(row, key);
            if (text.Length == 0) return DateTime.MinValue;
            DateTime value;
            // A time without an offset is taken as UTC, and one with an offset is converted to
            // UTC.
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value)) return DateTime.MinValue;
            DateTime now = DateTime.UtcNow;
            // Without this clamp, a future stamp would block a chat bonus or presence payment
            // until that time came.
            return value > now ? now : value;
        }

        /// <summary>
        /// The channel is lower-cased, kept to characters Twitch itself allows, and
        /// shortened, so it can never contain a path separator and escape the folder.
        /// </summary>
        private static string SafeChannel(string channel)
        {
            if (string.IsNullOrEmpty(channel)) return "";
            StringBuilder sb = new StringBuilder(channel.Length);
            // Output is capped at 32 characters. For example, "My.Channel!" becomes "mychannel",
            // so channels that differ only in dropped characters share one file.
            for (int i = 0; i < channel.Length && sb.Length < 32; i++)
            {
                char c = char.ToLowerInvariant(channel[i]);
                bool allowed = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                if (allowed) sb.Append(c);
            }
            return sb.ToString();
        }

        private static void Say(Action<string> log, string message)
        {
            // A null log silences every message.
            if (log != null) log(message);
        }
    }
}
