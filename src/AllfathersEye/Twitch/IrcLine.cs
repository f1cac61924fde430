using System.Collections.Generic;

namespace AllfathersEye.Twitch
{
    /// <summary>One line from the IRC server, split into its parts by IrcParser.</summary>
    public struct IrcLine
    {
        /// <summary>The IRCv3 tags, values already unescaped. Never null.</summary>
        public Dictionary<string, string> Tags;

        /// <summary>"nick!user@host" or the server's name; "" when the line had none.</summary>
        public string Prefix;

        /// <summary>"PRIVMSG", "001", ...</summary>
        public string Command;

        /// <summary>The middle parameters, e.g. the "#channel" of a PRIVMSG.</summary>
        public List<string> Params;

        /// <summary>The text after " :", "" when there is none.</summary>
        public string Trailing;
    }
}
