/*
 * Parses JSON by hand into flat dictionaries of strings, and escapes strings for writing JSON.
 * ParseObject runs a Reader over the whole text and accepts only a single object with nothing
 * after it. ParseObjectArray takes one member of that object, which was kept as raw array text,
 * and runs a second Reader over it to collect the objects. Get and GetInt read the dictionaries
 * with "" or a fallback for anything missing. Reader is a cursor: each read method starts at _at,
 * moves it past what it consumed, and throws FormatException on anything unexpected, which the
 * public methods turn into null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AllfathersEye.Twitch
{
    /// <summary>
    /// Just enough JSON for Twitch's replies and the mod's own files. An object is read as flat strings:
    ///   - strings unescaped, numbers as written, booleans as "true" / "false";
    ///   - null members are left out, so Get answers "" and GetInt its fallback;
    ///   - an array of plain values becomes one space-separated string (Twitch's "scope": ["chat:read", ...]);
    ///   - a nested object or an array holding objects is kept as its JSON text, to be read on its own.
    /// </summary>
    public static class Json
    {
        /// <summary>The members of a JSON object; null when the text is not one.</summary>
        public static Dictionary<string, string> ParseObject(string text)
        {
            // Null or empty text is not an object, so the result is null, not an empty dictionary.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            try
            {
                Reader reader = new Reader(text);
                Dictionary<string, string> members = reader.ReadObject();
                // Text after the object makes it unreadable: "{}x" gives null, while trailing
                // whitespace is allowed.
                return reader.AtEnd() ? members : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// The objects in the top-level array <paramref name="key"/>: empty when there is no such array, null when
        /// the text cannot be read at all (a file cut short, say), which is not the same as having nothing in it.
        /// </summary>
        public static List<Dictionary<string, string>> ParseObjectArray(string text, string key)
        {
            Dictionary<string, string> top = ParseObject(text);
            if (top == null)
            {
                return null;
            }

            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            // Only an array that held an object or array was kept as text; [1,2] became "1 2" and
            // [] became "", neither starting with "[", so both give an empty list.
            string array = Get(top, key).Trim();
            if (!array.StartsWith("[", StringComparison.Ordinal))
            {
                return rows;
            }
            try
            {
                // Elements that are not objects are skipped.
                new Reader(array).ReadObjects(rows);
            }
            catch (FormatException)
            {
                return null;
            }
            return rows;
        }

        /// <summary>Never null, also for a missing object.</summary>
        public static string Get(Dictionary<string, string> obj, string key)
        {
            string value;
            // A null dictionary or key also gives "".
            return obj != null && key != null && obj.TryGetValue(key, out value) && value != null ? value : "";
        }

        public static int GetInt(Dictionary<string, string> obj, string key, int fallback)
        {
            int value;
            // Numbers are kept as written, so "3.5" or "1e3" fail the integer parse and give the
            // fallback.
            return int.TryParse(Get(obj, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value : fallback;
        }

        /// <summary>The inside of a JSON string, without the quotes.</summary>
        public static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            StringBuilder escaped = new StringBuilder(value.Length + 8);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': escaped.Append("\\\""); break;
                    case '\\': escaped.Append("\\\\"); break;
                    case '\n': escaped.Append("\\n"); break;
                    case '\r': escaped.Append("\\r"); break;
                    case '\t': escaped.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            escaped.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            escaped.Append(c);
                        }
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Moves one position through the text; a failure anywhere surfaces as a FormatException.
        /// </summary>
        private sealed class Reader
        {
            private readonly string _text;
            /// <summary>
            /// Index of the next unread character, shared by every method below.
            /// </summary>
            private int _at;

            public Reader(string text)
            {
                _text = text;
            }

            public bool AtEnd()
            {
                SkipSpace();
                return _at >= _text.Length;
            }

            public Dictionary<string, string> ReadObject()
            {
                Dictionary<string, string> members = new Dictionary<string, string>(StringComparer.Ordinal);
                Expect('{');
                // "{}" gives an empty dictionary.
                if (TryTake('}'))
                {
                    return members;
                }
                do
                {
                    SkipSpace();
                    // Keys must be strings; a repeated key keeps its last value, and a member
                    // whose value is null is not stored, so Get answers "" for it.
                    string key = ReadString();
                    Expect(':');
                    bool isNull;
                    string value = ReadValue(out isNull);
                    if (!isNull)
                    {
                        members[key] = value;
                    }
                }
                while (TryTake(','));
                Expect('}');
                return members;
            }

            public void ReadObjects(List<Dictionary<string, string>> into)
            {
                Expect('[');
                if (TryTake(']'))
                {
                    return;
                }
                do
                {
                    SkipSpace();
                    // Non-object elements are still read so the cursor moves past them.
                    if (Peek() == '{')
                    {
                        into.Add(ReadObject());
                    }
                    else
                    {
                        bool isNull;
                        ReadValue(out isNull);
                    }
                }
                while (TryTake(','));
                Expect(']');
            }

            private string ReadValue(out bool isNull)
            {
                isNull = false;
                SkipSpace();
                char c = Peek();
                if (c == '"')
                {
                    return ReadString();
                }
                if (c == '{')
                {
                    // A nested object is kept as its exact source text from '{' to '}', so
                    // ParseObject can read it again.
                    int start = _at;
                    ReadObject();
                    return _text.Substring(start, _at - start);
                }
                if (c == '[')
                {
                    return ReadArray();
                }
                if (Word("true")) return "true";
                if (Word("false")) return "false";
                if (Word("null"))
                {
                    isNull = true;
                    return "";
                }
                return ReadNumber();
            }

            // Plain values joined by spaces; with anything nested inside, the array's own text.
            private string ReadArray()
            {
                int start = _at;
                Expect('[');
                List<string> plain = new List<string>();
                bool nested = false;
                if (!TryTake(']'))
                {
                    do
                    {
                        SkipSpace();
                        // Checked before ReadValue, which would turn a nested array into plain
                        // text.
                        nested |= Peek() == '{' || Peek() == '[';
                        bool isNull;
                        string value = ReadValue(out isNull);
                        // Nulls are dropped: ["a", null, "b"] gives "a b".
                        if (!isNull)
                        {
                            plain.Add(value);
                        }
                    }
                    while (TryTake(','));
                    Expect(']');
                }
                // ["chat:read","chat:edit"] gives "chat:read chat:edit"; [{"x":1}] gives its own
                // text "[{"x":1}]".
                return nested ? _text.Substring(start, _at - start) : string.Join(" ", plain.ToArray());
            }

            private string ReadString()
            {
                Expect('"');
                StringBuilder value = new StringBuilder();
                while (true)
                {
                    // Next throws at the end of the text, so an unterminated string is a
                    // FormatException.
                    char c = Next();
                    if (c == '"')
                    {
                        return value.ToString();
                    }
                    if (c != '\\')
                    {
                        value.Append(c);
                        continue;
                    }
                    char e = Next();
                    switch (e)
                    {
                        case 'n': value.Append('\n'); break;
                        case 'r': value.Append('\r'); break;
                        case 't': value.Append('\t'); break;
                        case 'b': value.Append('\b'); break;
                        case 'f': value.Append('\f'); break;
                        case 'u':
                            if (_at + 4 > _text.Length)
                            {
                                throw new FormatException("cut-off \\u escape");
                            }
                            int code;
                            if (!int.TryParse(_text.Substring(_at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            {
                                throw new FormatException("bad \\u escape");
                            }
                            value.Append((char)code);
                            _at += 4;
                            break;
                        // \" \\ \/ and any other escaped character give the character itself.
                        default: value.Append(e); break;
                    }
                }
            }

            private string ReadNumber()
            {
                int start = _at;
                // The run of number characters is taken as written, so 1.50 stays "1.50".
                while (_at < _text.Length && "+-0123456789.eE".IndexOf(_text[_at]) >= 0)
                {
                    _at++;
                }
                // Nothing matched, e.g. a bare word, so the value cannot be read.
                if (_at == start)
                {
                    throw new FormatException("unexpected '" + Peek() + "' at " + _at);
                }
                return _text.Substring(start, _at - start);
            }

            private bool Word(string word)
            {
                // Matches only the exact lowercase word; "True" falls through to ReadNumber and
                // throws.
                if (string.CompareOrdinal(_text, _at, word, 0, word.Length) != 0)
                {
                    return false;
                }
                _at += word.Length;
                return true;
            }

            private void Expect(char c)
            {
                SkipSpace();
                // Skips whitespace first; the reported position is that of the wrong character.
                if (Next() != c)
                {
                    throw new FormatException("expected '" + c + "' at " + (_at - 1));
                }
            }

            private bool TryTake(char c)
            {
                SkipSpace();
                // Never throws at the end of the text; it simply answers false.
                if (_at < _text.Length && _text[_at] == c)
                {
                    _at++;
                    return true;
                }
                return false;
            }

            private char Peek()
            {
                // Every read ends up here or in Next, so text cut short always gives a
                // FormatException and the public methods answer null.
                if (_at >= _text.Length)
                {
                    throw new FormatException("the text ends early");
                }
                return _text[_at];
            }

            private char Next()
            {
                char c = Peek();
                _at++;
                return c;
            }

            private void SkipSpace()
            {
                while (_at < _text.Length && char.IsWhiteSpace(_text[_at]))
                {
                    _at++;
                }
            }
        }
    }
}
