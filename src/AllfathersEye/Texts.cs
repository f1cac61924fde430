using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace AllfathersEye
{
    /// <summary>
    /// Every sentence the mod shows, in every language it speaks.
    ///
    /// Texts live in plain files, one per language, embedded in the DLL.
    ///
    /// To add a language, copy en.json, change the values, and add the code here.
    /// Values may hold {name} placeholders which the caller fills in.
    /// </summary>
    public static class Texts
    {
        /// <summary>Stays complete on purpose: a missing sentence falls back to it.</summary>
        public const string Fallback = "en";

        /// <summary>What language the player's game is actually running. Optional.</summary>
        public static Func<string> GameLanguage;

        /// <summary>Where to report a missing file or text. Optional, default: nothing.</summary>
        public static Action<string> Log;

        /// <summary>
        /// Keyed by language code, ignoring case, so "DE" finds the table loaded as "de". Within a
        /// table, keys match exactly (see Parse).
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string[]>> Tables =
            new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the text key alone, not by language. After a language switch the remembered
        /// index still steers the next pick, and Pick keeps it in range either way.
        /// </summary>
        private static readonly Dictionary<string, int> LastVariant = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Random Rng = new Random();

        /// <summary>The player's choice of language.</summary>
        public static ModLanguage Setting = ModLanguage.Game;

        /// <summary>The languages there are files for.</summary>
        public static readonly string[] Available = new string[] { "en", "de" };

        /// <summary>Reads every language file currently embedded. Safe to call again.</summary>
        public static void Load()
        {
            // Clearing Reported lets problems found by this load be logged again.
            Tables.Clear();
            Reported.Clear();
            LastVariant.Clear();

            for (int index = 0; index < Available.Length; index++)
            {
                string code = Available[index];
                Dictionary<string, string[]> table = ReadEmbedded(code);
                // A language whose file is absent, unreadable or empty is left out. Has then says
                // false, and its texts fall back to English.
                if (table != null) Tables[code] = table;
            }
        }

        /// <summary>
        /// A sentence, in the language in force, with {name} values put in.
        ///
        /// A text with several variants returns a different one every time asked,
        /// so the same line is never shown twice in a row while there is a choice.
        /// Placeholders stay in the variants.
        /// </summary>
        public static string Get(string key, params string[] values)
        {
            return GetIn(ActiveCode(), key, values);
        }

        /// <summary>Same, in a named language.</summary>
        public static string GetIn(string code, string key, params string[] values)
        {
            return Fill(Pick(code, key), values);
        }

        /// <summary>English for English, German for Deutsch, the game's own for Game.</summary>
        public static string ActiveCode()
        {
            switch (Setting)
            {
                case ModLanguage.English: return Fallback;
                case ModLanguage.Deutsch: return "de";
                default: return FromGame();
            }
        }

        public static bool Has(string code)
        {
            return code != null && Tables.ContainsKey(code);
        }

        /// <summary>Sentences of a language that is loaded. Empty when it is not.</summary>
        public static ICollection<string> KeysOf(string code)
        {
            Dictionary<string, string[]> table;
            return Tables.TryGetValue(code ?? "", out table) ? (ICollection<string>)table.Keys : new string[0];
        }

        /// <summary>How many variants a sentence has. 0 when it is missing.</summary>
        public static int VariantCount(string code, string key)
        {
            return VariantsOf(code, key).Length;
        }

        /// <summary>Every variant of a sentence. The first one is the plain one.</summary>
        public static string[] VariantsOf(string code, string key)
        {
            Dictionary<string, string[]> table;
            if (!Tables.TryGetValue(code ?? "", out table)) return new string[0];

            string[] variants;
            return table.TryGetValue(key ?? "", out variants) ? variants : new string[0];
        }

        /// <summary>German when the game runs in German, English otherwise.</summary>
        private static string FromGame()
        {
            string raw = "";
            try { if (GameLanguage != null) raw = GameLanguage() ?? ""; } catch { }
            // Only "German" selects de. A null getter, a null or other result, or a getter that
            // throws all give English.
            return string.Equals(raw, "German", StringComparison.OrdinalIgnoreCase) ? "de" : Fallback;
        }

        /// <summary>
        /// One variant of a sentence, never the same one twice in a row when there
        /// is a choice. Falls back to English, then to the raw key, so a forgotten
        /// sentence is visible rather than invisible.
        /// </summary>
        private static string Pick(string code, string key)
        {
            string[] variants = Lookup(code, key);
            // A key found in no table comes back as itself, so it shows on screen. A null key
            // gives "".
            if (variants == null || variants.Length == 0) return key ?? "";
            if (variants.Length == 1) return variants[0];

            int avoid;
            if (!LastVariant.TryGetValue(key, out avoid)) avoid = -1;

            int chosen;
            if (avoid < 0)
            {
                chosen = Rng.Next(variants.Length);
            }
            else
            {
                // Draw from one fewer slot, then shift past the one to avoid. With 3 variants and
                // 1 last time, Next(2) gives 0 or 1, and 1 becomes 2, so the result is 0 or 2 with
                // equal odds. Before the shift the value is at most Length - 2, so an avoid index
                // taken from a longer list in another language cannot push it out of range.
                chosen = Rng.Next(variants.Length - 1);
                if (chosen >= avoid) chosen++;
            }

            LastVariant[key] = chosen;
            return variants[chosen];
        }

        /// <summary>Every variant of a sentence. Falls back to English, then to none.</summary>
        private static string[] Lookup(string code, string key)
        {
            if (string.IsNullOrEmpty(key)) return null;

            Dictionary<string, string[]> table;
            string[] variants;
            if (Tables.TryGetValue(code ?? "", out table) && table.TryGetValue(key, out variants)) return variants;
            if (!string.Equals(code, Fallback, StringComparison.OrdinalIgnoreCase)
                && Tables.TryGetValue(Fallback, out table) && table.TryGetValue(key, out variants))
            {
                // Report logs each distinct message once, so a missing key is logged once per
                // language, not on every call.
                Report("Text '" + key + "' is missing from " + code + ".json, using en.");
                return variants;
            }

            Report("Text '" + key + "' is missing from every language file.");
            return null;
        }

        private static string Fill(string template, string[] values)
        {
            // With no values the template is returned untouched, placeholders and all.
            if (string.IsNullOrEmpty(template) || values == null || values.Length == 0) return template ?? "";

            var builder = new StringBuilder(template);
            // Values come in name/value pairs: Fill("Hi {who}", "who", "Ann") gives "Hi Ann". A
            // trailing name without a value is ignored, and a null value removes the placeholder.
            for (int index = 0; index + 1 < values.Length; index += 2)
            {
                builder.Replace("{" + values[index] + "}", values[index + 1] ?? "");
            }

            return builder.ToString();
        }

        private static Dictionary<string, string[]> ReadEmbedded(string code)
        {
            string logicalName = "AllfathersEye.Localization." + code + ".json";
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream resource = assembly.GetManifestResourceStream(logicalName))
                {
                    if (resource == null)
                    {
                        Report("Language file " + logicalName + " is not embedded in this build.");
                        return null;
                    }

                    // BOM detection is on, so a leading byte-order mark is consumed. Otherwise it
                    // would reach Parse, which does not count it as whitespace and would reject
                    // the file at its opening brace.
                    using (var reader = new StreamReader(resource, new UTF8Encoding(false), true))
                    {
                        Dictionary<string, string[]> table = Parse(reader.ReadToEnd());
                        // A file that parses to no entries is treated the same as an unreadable
                        // one.
                        if (table == null || table.Count == 0)
                        {
                            Report("Language file " + logicalName + " could not be read.");
                            return null;
                        }

                        return table;
                    }
                }
            }
            catch (Exception error)
            {
                Report("Language file " + logicalName + " could not be read: " + error.GetType().Name + ": " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// A flat { "key": "value" } file, which is all these files contain and all
        /// this reads. It does not pretend to be a general JSON parser. A value is
        /// either one string or a list of variants; any other value is skipped.
        /// </summary>
        public static Dictionary<string, string[]> Parse(string json)
        {
            // Returns null only for empty input or a missing opening brace. Malformed input later
            // on stops the parse but keeps the entries read so far.
            if (string.IsNullOrEmpty(json)) return null;

            var table = new Dictionary<string, string[]>(StringComparer.Ordinal);
            var variants = new List<string>();
            int index = 0;

            SkipSpace(json, ref index);
            if (index >= json.Length || json[index] != '{') return null;
            index++;

            while (index < json.Length)
            {
                SkipSpace(json, ref index);
                if (index >= json.Length || json[index] == '}') break;
                // Commas are skipped wherever they fall, so a trailing or doubled comma does no
                // harm.
                if (json[index] == ',') { index++; continue; }

                string key = ReadString(json, ref index);
                if (key == null) break;

                SkipSpace(json, ref index);
                if (index >= json.Length || json[index] != ':') break;
                index++;

                SkipSpace(json, ref index);
                if (index >= json.Length) break;

                variants.Clear();
                // A non-string item ends the list. The outer loop then cannot read a key at that
                // spot, so it ends the rest of the file as well.
                if (json[index] == '[')
                {
                    index++;
                    while (index < json.Length)
                    {
                        SkipSpace(json, ref index);
                        if (index >= json.Length) break;
                        if (json[index] == ']') { index++; break; }
                        if (json[index] == ',') { index++; continue; }

                        string variant = ReadString(json, ref index);
                        if (variant == null) break;
                        variants.Add(variant);
                    }
                }
                else
                {
                    // A non-string value is passed over up to the next comma or closing brace, and
                    // its key is dropped.
                    if (json[index] != '"')
                    {
                        while (index < json.Length && json[index] != ',' && json[index] != '}') index++;
                        continue;
                    }
                    string value = ReadString(json, ref index);
                    if (value != null) variants.Add(value);
                }

                // An empty list adds nothing. A key that appears twice keeps its later value.
                if (variants.Count > 0) table[key] = variants.ToArray();
            }

            return table;
        }

        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static string ReadString(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length || s[i] != '"') return null;
            i++;

            var builder = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return builder.ToString();
                if (c != '\\') { builder.Append(c); continue; }
                if (i >= s.Length) break;

                char escape = s[i++];
                switch (escape)
                {
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) break;
                        int code;
                        if (int.TryParse(s.Substring(i, 4), System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture, out code))
                        {
                            builder.Append((char)code);
                        }
                        // The four digits are consumed even when they are not valid hex. In that
                        // case the escape adds nothing.
                        i += 4;
                        break;
                    // Covers \" \\ and \/ as themselves. Any other escaped character is kept
                    // without its backslash.
                    default: builder.Append(escape); break;
                }
            }

            // A string with no closing quote gives null, which stops the parse.
            return null;
        }

        private static void Report(string message)
        {
            if (!Reported.Add(message)) return;
            if (Log != null) Log(message);
        }
    }
}
