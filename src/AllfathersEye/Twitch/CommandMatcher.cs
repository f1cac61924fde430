using System;

namespace AllfathersEye.Twitch
{
    /// <summary>Whether a chat line starts with a given command word.</summary>
    public static class CommandMatcher
    {
        /// <summary>
        /// True when the line's first word is the command, in any case ("!SEELE", "!Bärenhaut"). The word must end
        /// there, so "!soulmate" is not "!soul".
        /// </summary>
        public static bool StartsWithCommand(string text, string command)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(command))
            {
                return false;
            }

            string line = text.TrimStart();
            string word = command.Trim();
            if (word.Length == 0 || !line.StartsWith(word, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return line.Length == word.Length || char.IsWhiteSpace(line[word.Length]);
        }
    }
}
