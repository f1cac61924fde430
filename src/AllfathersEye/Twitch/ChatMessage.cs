namespace AllfathersEye.Twitch
{
    /// <summary>
    /// One chat line as the handlers see it. Plain data: every string is "" rather than null, so a handler never
    /// has to ask.
    /// </summary>
    public sealed class ChatMessage
    {
        public ChatMessage(string login, string displayName, string channel, string text, ChatBadges badges,
            string id, string userId, int bits)
        {
            Login = login ?? "";
            DisplayName = displayName ?? "";
            Channel = channel ?? "";
            Text = text ?? "";
            Badges = badges;
            Id = id ?? "";
            UserId = userId ?? "";
            Bits = bits;
        }

        /// <summary>Twitch's stable, lower-case name for the account.</summary>
        public string Login { get; private set; }

        public string DisplayName { get; private set; }

        /// <summary>The channel, without the '#'.</summary>
        public string Channel { get; private set; }

        public string Text { get; private set; }

        public ChatBadges Badges { get; private set; }

        /// <summary>Twitch's id of the message; replies are threaded under it.</summary>
        public string Id { get; private set; }

        public string UserId { get; private set; }

        /// <summary>Bits cheered with this message, 0 for none.</summary>
        public int Bits { get; private set; }

        /// <summary>A subscriber, VIP, moderator or the broadcaster.</summary>
        public bool IsPrivileged
        {
            get { return Badges != ChatBadges.None; }
        }
    }
}
