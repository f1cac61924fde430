// Part of the Twitch stand-in (not a stand-in itself): writes the JSON the stand-in servers answer with.
using System.Collections.Generic;
using System.Text;

namespace TwitchStandIn
{
    public static class JsonText
    {
        public static string Escape(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value ?? "")
            {
                if (c == '"' || c == '\\') escaped.Append('\\').Append(c);
                else if (c < ' ') escaped.Append("\\u").Append(((int)c).ToString("x4"));
                else escaped.Append(c);
            }
            return escaped.ToString();
        }

        /// <summary>"\"text\"" for a string.</summary>
        public static string Quote(string value)
        {
            return "\"" + Escape(value) + "\"";
        }

        /// <summary>An object from name/value pairs whose values are already JSON.</summary>
        public static string Object(params string[] namesAndValues)
        {
            StringBuilder json = new StringBuilder("{");
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                if (i > 0) json.Append(',');
                json.Append(Quote(namesAndValues[i])).Append(':').Append(namesAndValues[i + 1]);
            }
            return json.Append('}').ToString();
        }

        public static string Array(IEnumerable<string> values)
        {
            return "[" + string.Join(",", values) + "]";
        }
    }
}
