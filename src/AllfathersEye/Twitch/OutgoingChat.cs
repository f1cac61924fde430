using System.Text;

namespace AllfathersEye.Twitch
{
    /// <summary>Makes text safe to put on one IRC line of our own.</summary>
    public static class OutgoingChat
    {
        // Twitch drops a chat message longer than this.
        private const int MaxLength = 500;

        /// <summary>
        /// Never null. A control character would end the PRIVMSG early and let the rest of the text be read as a
        /// command of its own (a CR LF followed by "JOIN ..."), so every one of them becomes a space.
        /// </summary>
        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            StringBuilder safe = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                safe.Append(char.IsControl(text[i]) ? ' ' : text[i]);
            }

            string line = safe.ToString().Trim();
            return line.Length > MaxLength ? line.Substring(0, MaxLength).TrimEnd() : line;
        }
    }
}
