/*
 * Keeps each viewer's life records in memory and stores them in one JSON file per channel.
 * HallOfFame tracks open lives in _alive and _aliveAs, keyed by the trimmed name and compared
 * case-insensitively. NoteBorn opens a life and counts an incarnation. NoteDied closes that life,
 * measures it and folds it into total, longest, shortest and player kills, setting IsDirty. Top
 * picks, sorts and trims records for display. RecordFile.Save writes Serialize's text to a temp
 * file, keeps the old file as .bak, moves the temp file into place and marks the hall clean; Load
 * tries the main file, then the backup, and otherwise returns an empty hall.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using AllfathersEye.Twitch;

namespace AllfathersEye.Records
{
    /// <summary>
    /// What one viewer has done over that viewer's whole time on the board, not just
    /// in one stream.
    /// </summary>
    public sealed class ViewerRecord
    {
        /// <summary>
        /// Put and Open set this to the trimmed key, so it holds the name without surrounding
        /// spaces.
        /// </summary>
        public string Viewer = "";
        public int LongestLifeSeconds;
        public string LongestLifeCreature = "";
        public int TotalSeconds;
        public int StreamerKills;
        public int Incarnations;
        /// <summary>
        /// MinValue means never seen; Serialize then leaves last_seen out.
        /// </summary>
        public System.DateTime LastSeenUtc = System.DateTime.MinValue;
        /// <summary>The shortest life so far; 0 until a first life has ended.</summary>
        public int ShortestLifeSeconds;
        /// <summary>Times a life ended by a player's hand.</summary>
        public int PlayerKills;
    }

    /// <summary>
    /// The board itself, in memory. Keyed case-insensitively on the viewer's name,
    /// so a case change is not a stranger.
    /// </summary>
    public sealed class HallOfFame
    {
        /// <summary>
        /// The longest a single life can count for: twelve hours.
        /// </summary>
        public const int MaxLifeSeconds = 43200;

        /// <summary>
        /// Set by NoteBorn when a life starts, and by NoteDied, NoteStreamerKill and Clear, but not
        /// by Put; only MarkClean clears it.
        /// </summary>
        public bool IsDirty { get; private set; }

        public int Count => _records.Count;
        /// <summary>
        /// Counts lives open right now, not stored records.
        /// </summary>
        public int Living => _alive.Count;

        public IEnumerable<ViewerRecord> All => _records.Values;

        public void MarkClean() => IsDirty = false;

        public void NoteBorn(string viewer, System.DateTime nowUtc) => NoteBorn(viewer, "", nowUtc);

        public void NoteBorn(string viewer, string creature, System.DateTime nowUtc)
        {
            string key = Key(viewer);
            // Null, empty or all-space names are ignored by every Note method.
            if (key.Length == 0) return;
            ViewerRecord record = Open(key, nowUtc);
            // A repeat birth while already alive still replaces the recorded creature, but keeps
            // the first start time and adds no incarnation.
            _aliveAs[key] = creature ?? "";
            if (_alive.ContainsKey(key)) return;

            _alive[key] = nowUtc;
            record.Incarnations++;
            IsDirty = true;
        }

        public void NoteDied(string viewer, System.DateTime nowUtc) => NoteDied(viewer, nowUtc, false);

        public void NoteDied(string viewer, System.DateTime nowUtc, bool byPlayer)
        {
            string key = Key(viewer);
            if (key.Length == 0) return;
            // A death with no open life is ignored, so a duplicate death is counted once.
            if (!_alive.TryGetValue(key, out System.DateTime born)) return;
            _aliveAs.TryGetValue(key, out string creature);
            // The life is dropped before the length check, so even a zero-length life ends here.
            _alive.Remove(key);
            _aliveAs.Remove(key);

            int seconds = Seconds(born, nowUtc);
            // A life of zero seconds, or one whose end is not after its start, changes nothing
            // further, not even PlayerKills; for example, birth and death both at 10:00:00 give 0
            // and return here.
            if (seconds <= 0) return;

            ViewerRecord record = Open(key, nowUtc);
            record.TotalSeconds += seconds;
            if (seconds > record.LongestLifeSeconds)
            {
                record.LongestLifeSeconds = seconds;
                record.LongestLifeCreature = creature ?? "";
            }
            // Zero means no life has ended yet, so the first life always sets it; a 45 s life
            // followed by a 30 s life leaves 30.
            if (record.ShortestLifeSeconds <= 0 || seconds < record.ShortestLifeSeconds)
                record.ShortestLifeSeconds = seconds;
            if (byPlayer) record.PlayerKills++;
            IsDirty = true;
        }

        public void NoteStreamerKill(string viewer, System.DateTime nowUtc)
        {
            string key = Key(viewer);
            if (key.Length == 0) return;
            // Open creates a record when needed, so a kill by a viewer who never had a life still
            // gets counted.
            Open(key, nowUtc).StreamerKills++;
            IsDirty = true;
        }

        /// <summary>
        /// Closes every life still open, at the time the streamer stopped.
        /// </summary>
        public void CloseAll(System.DateTime nowUtc)
        {
            if (_alive.Count == 0) return;
            // The keys are copied because NoteDied removes entries from _alive, which cannot
            // change while it is being enumerated.
            List<string> open = new List<string>(_alive.Keys);
            for (int i = 0; i < open.Count; i++) NoteDied(open[i], nowUtc);
            _alive.Clear();
            _aliveAs.Clear();
        }

        public void Put(ViewerRecord record)
        {
            if (record == null) return;
            string key = Key(record.Viewer);
            if (key.Length == 0) return;
            // The stored name is trimmed, and any record under the same name in other casing is
            // replaced; IsDirty is left alone.
            record.Viewer = key;
            _records[key] = record;
        }

        public ViewerRecord Find(string viewer)
            => _records.TryGetValue(Key(viewer), out ViewerRecord found) ? found : null;

        public void Clear()
        {
            _records.Clear();
            _alive.Clear();
            _aliveAs.Clear();
            IsDirty = true;
        }

        /// <summary>
        /// Refills into, or a new list when it is null, with records whose value is above zero,
        /// highest first, ties by name ignoring case; count of zero or less means no limit. Values
        /// Bob 300, alice 300 and Carl 120 with count 2 give alice, then Bob.
        /// </summary>
        public List<ViewerRecord> Top(RecordColumn column, int count, List<ViewerRecord> into)
        {
            if (into == null) into = new List<ViewerRecord>();
            into.Clear();
            foreach (ViewerRecord record in _records.Values)
            {
                if (Value(record, column) > 0) into.Add(record);
            }

            into.Sort((a, b) =>
            {
                int order = Value(b, column).CompareTo(Value(a, column));
                return order != 0 ? order : string.Compare(a.Viewer, b.Viewer, System.StringComparison.OrdinalIgnoreCase);
            });

            if (count > 0 && into.Count > count) into.RemoveRange(count, into.Count - count);
            return into;
        }

        public static string Format(RecordColumn column, int value)
        {
            if (column == RecordColumn.StreamerKills) return value.ToString();
            // Seconds are dropped once an hour is reached: 3725 gives "1h 2m", 125 gives "2m 5s",
            // 45 gives "45s". TotalTime uses this duration form too.
            if (value >= 3600) return (value / 3600) + "h " + ((value % 3600) / 60) + "m";
            if (value >= 60) return (value / 60) + "m " + (value % 60) + "s";
            return value + "s";
        }

        public static int Value(ViewerRecord record, RecordColumn column)
        {
            if (record == null) return 0;
            switch (column)
            {
                case RecordColumn.LongestLife: return record.LongestLifeSeconds;
                case RecordColumn.StreamerKills: return record.StreamerKills;
                case RecordColumn.TotalTime: return record.TotalSeconds;
                // Unknown columns give 0, so Top's above-zero filter leaves them empty.
                default: return 0;
            }
        }

        private ViewerRecord Open(string key, System.DateTime nowUtc)
        {
            if (!_records.TryGetValue(key, out ViewerRecord record))
            {
                record = new ViewerRecord { Viewer = key };
                _records[key] = record;
            }
            // Every lookup through Open counts as the viewer being seen at nowUtc.
            record.LastSeenUtc = nowUtc;
            return record;
        }

        private static int Seconds(System.DateTime from, System.DateTime to)
        {
            if (to <= from) return 0;
            double seconds = (to - from).TotalSeconds;
            // Capped at MaxLifeSeconds, and fractions are cut off: 59.9 s counts as 59.
            return seconds > MaxLifeSeconds ? MaxLifeSeconds : (int)seconds;
        }

        /// <summary>
        /// Case is kept here; the dictionaries' OrdinalIgnoreCase comparer handles matching.
        /// </summary>
        private static string Key(string viewer) => string.IsNullOrEmpty(viewer) ? "" : viewer.Trim();

        private readonly Dictionary<string, ViewerRecord> _records = new Dictionary<string, ViewerRecord>(System.StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, System.DateTime> _alive = new Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the creature of each open life, which NoteDied moves into LongestLifeCreature when
        /// that life is a new best.
        /// </summary>
        private readonly Dictionary<string, string> _aliveAs = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Where the hall of fame is kept. One file per channel, so a streamer running
    /// two channels keeps two boards.
    /// </summary>
    public static class RecordFile
    {
        /// <summary>
        /// While this is unset, PathFor returns null, so Load gives an empty hall and Save returns
        /// false.
        /// </summary>
        public static string Directory { get; set; }

        public static string PathFor(string channel)
        {
            if (string.IsNullOrEmpty(Directory)) return null;
            // Keeps ASCII letters, digits and underscores, lowercased, so "My-Channel_2" becomes
            // "mychannel_2"; a name left empty gives no path.
            string safe = SafeChannel(channel);
            if (safe.Length == 0) return null;
            return System.IO.Path.Combine(Directory, "quabevan.AllfathersEye.records." + safe + ".json");
        }

        public static HallOfFame Load(string channel, System.Action<string> log)
        {
            HallOfFame hall = new HallOfFame();
            string path = PathFor(channel);
            if (path == null) return hall;

            // Falls back to the last good copy when the main file cannot be read.
            if (TryRead(path, hall, log)) return hall;
            // Only tried after the main file fails to read or parse.
            if (TryRead(path + ".bak", hall, log))
            {
                if (log != null) log.Invoke("Records: the main file was unreadable, fell back to the backup.");
                return hall;
            }
            // With neither file usable, the board starts empty; only TryRead's own errors are
            // logged.
            return hall;
        }

        public static bool Save(string channel, HallOfFame hall, System.Action<string> log)
        {
            if (hall == null) return false;
            string path = PathFor(channel);
            if (path == null) return false;

            try
            {
                string folder = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder) && !System.IO.Directory.Exists(folder))
                    System.IO.Directory.CreateDirectory(folder);

                string temp = path + ".tmp";
                // Written in full to the temp file first, without a byte-order mark, so the main
                // file is touched only after the new text is on disk.
                System.IO.File.WriteAllText(temp, Serialize(channel, hall), new System.Text.UTF8Encoding(false));

                // Keeps the previous board as .bak before replacing it, so a bad
                // write or edit is never fatal.
                if (System.IO.File.Exists(path)) System.IO.File.Copy(path, path + ".bak", true);

                // The old file is deleted first because File.Move does not replace an existing
                // target.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(temp, path);
                // Only a successful save clears IsDirty; on failure the flag stays as it was.
                hall.MarkClean();
                return true;
            }
            catch (System.Exception e)
            {
                if (log != null) log.Invoke("Could not save the hall of fame: " + e.Message);
                return false;
            }
        }

        public static string Serialize(string channel, HallOfFame hall)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"_comment\": \"Allfather's Eye hall of fame. Edit only while Valheim is closed.\",\n");
            sb.Append("  \"channel\": \"").Append(Json.Escape(channel ?? "")).Append("\",\n");
            // saved_utc is written for people reading the file and is not read back by
            // TryDeserialize.
            sb.Append("  \"saved_utc\": \"").Append(System.DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append("\",\n");
            sb.Append("  \"viewers\": [\n");

            bool first = true;
            foreach (ViewerRecord record in hall.All)
            {
                if (!first) sb.Append(",\n");
                first = false;
                sb.Append("    {");
                sb.Append("\"viewer\": \"").Append(Json.Escape(record.Viewer)).Append("\"");
                sb.Append(", \"longest\": ").Append(record.LongestLifeSeconds.ToString(CultureInfo.InvariantCulture));
                sb.Append(", \"total\": ").Append(record.TotalSeconds.ToString(CultureInfo.InvariantCulture));
                sb.Append(", \"kills\": ").Append(record.StreamerKills.ToString(CultureInfo.InvariantCulture));
                sb.Append(", \"lives\": ").Append(record.Incarnations.ToString(CultureInfo.InvariantCulture));
                // Zero, empty and MinValue fields are left out, and TryDeserialize reads a missing
                // number as its default of 0.
                if (record.ShortestLifeSeconds > 0)
                    sb.Append(", \"shortest\": ").Append(record.ShortestLifeSeconds.ToString(CultureInfo.InvariantCulture));
                if (record.PlayerKills > 0)
                    sb.Append(", \"slain\": ").Append(record.PlayerKills.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(record.LongestLifeCreature))
                    sb.Append(", \"as\": \"").Append(Json.Escape(record.LongestLifeCreature)).Append("\"");
                if (record.LastSeenUtc > System.DateTime.MinValue)
                    sb.Append(", \"last_seen\": \"").Append(record.LastSeenUtc.ToString("o", CultureInfo.InvariantCulture)).Append("\"");
                sb.Append("}");
            }

            // The newline after the last entry is added only when there was one, so an empty board
            // gives "[" then "  ]".
            if (!first) sb.Append("\n");
            sb.Append("  ]\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        public static bool TryDeserialize(string text, HallOfFame into)
        {
            // Returning false here makes Load move on to the backup.
            if (into == null || string.IsNullOrEmpty(text)) return false;

            List<Dictionary<string, string>> rows = Json.ParseObjectArray(text, "viewers");
            if (rows == null) return false;

            // An empty list is only accepted when the word is actually there, so a
            // file that has lost its array entirely falls back to the backup instead
            // of silently starting the board over.
            if (rows.Count == 0 && text.IndexOf("\"viewers\"", StringComparison.Ordinal) < 0) return false;

            for (int i = 0; i < rows.Count; i++)
            {
                Dictionary<string, string> row = rows[i];
                string viewer = Json.Get(row, "viewer");
                // Rows without a viewer name are skipped, not counted as failure.
                if (viewer.Length == 0) continue;
                into.Put(new ViewerRecord
                {
                    Viewer = viewer,
                    LongestLifeSeconds = Json.GetInt(row, "longest", 0),
                    TotalSeconds = Json.GetInt(row, "total", 0),
                    StreamerKills = Json.GetInt(row, "kills", 0),
                    Incarnations = Json.GetInt(row, "lives", 0),
                    ShortestLifeSeconds = Json.GetInt(row, "shortest", 0),
                    PlayerKills = Json.GetInt(row, "slain", 0),
                    LongestLifeCreature = Json.Get(row, "as"),
                    LastSeenUtc = ReadTime(row, "last_seen"),
                });
            }
            // Loaded records are not a change to save, even though Put added them.
            into.MarkClean();
            return true;
        }

        private static bool TryRead(string path, HallOfFame into, System.Action<string> log)
        {
            try
            {
                if (!System.IO.File.Exists(path)) return false;
                // A missing file returns false without logging; read errors are logged by the
                // catch below.
                return TryDeserialize(System.IO.File.ReadAllText(path, Encoding.UTF8), into);
            }
            catch (System.Exception e)
            {
                if (log != null) log.Invoke("Could not read " + System.IO.Path.GetFileName(path) + ": " + e.Message);
                return false;
            }
        }

        private static System.DateTime ReadTime(Dictionary<string, string> row, string key)
        {
            string value = Json.Get(row, key);
            if (value.Length == 0) return System.DateTime.MinValue;
            // A time without an offset is taken as UTC and kept in UTC; text that does not parse
            // becomes MinValue, as if never seen.
            return System.DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out System.DateTime parsed)
                ? parsed
                : System.DateTime.MinValue;
        }

        private static string SafeChannel(string channel)
        {
            if (string.IsNullOrEmpty(channel)) return "";
            StringBuilder sb = new StringBuilder(channel.Length);
            for (int i = 0; i < channel.Length; i++)
            {
                char c = channel[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
