namespace AllfathersEye.Twitch
{
    /// <summary>A chat line that starts with one of the fixed commands.</summary>
    public struct CommandHit
    {
        public ChatCommand Command;

        /// <summary>"en" or "de", the language of the word the viewer used, so the answer can follow it.</summary>
        public string Language;

        /// <summary>What followed the word, trimmed; "" for nothing.</summary>
        public string Arguments;

        /// <summary>Only a moderator or the broadcaster may run it.</summary>
        public bool NeedsModerator;
    }
}
