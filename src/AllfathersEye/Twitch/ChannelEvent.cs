using System;

namespace AllfathersEye.Twitch
{
    /// <summary>
    /// One thing the streamer's chat or channel did, ready to act on. This type
    /// knows nothing about the connection or the game: it is plain data.
    /// </summary>
    public sealed class ChannelEvent
    {
        public ChannelEvent(ChannelEventKind kind, string login, string displayName, string channel, int amount, string text = null, int tier = 1)
        {
            Kind = kind;
            // A tier outside 1 to 3 becomes 1.
            Tier = tier < 1 || tier > 3 ? 1 : tier;
            Login = login ?? "";
            // Relies on Login having been normalised just above, so DisplayName is never null.
            DisplayName = string.IsNullOrEmpty(displayName) ? Login : displayName;
            Channel = channel ?? "";
            Amount = amount < 0 ? 0 : amount;
            Text = text ?? "";
            // The time the event was built here, not the time Twitch sent it.
            ReceivedUtc = DateTime.UtcNow;
        }

        public ChannelEventKind Kind { get; private set; }

        /// <summary>Twitch's stable name for the account.</summary>
        public string Login { get; private set; }

        /// <summary>What Twitch shows. Falls back to the login when empty.</summary>
        public string DisplayName { get; private set; }

        public string Channel { get; private set; }

        /// <summary>Bits, months subscribed, or gifts - whichever the kind means. Never negative.</summary>
        public int Amount { get; private set; }

        /// <summary>Chat message text, or a raid's viewer count, or a redeem's prompt.</summary>
        public string Text { get; private set; }

        /// <summary>1, 2 or 3; anything else becomes 1.</summary>
        public int Tier { get; private set; }

        public DateTime ReceivedUtc { get; private set; }

        public override string ToString()
        {
            // The amount is left out when it is 0.
            return Kind + " " + Login + (Amount > 0 ? " x" + Amount : "");
        }
    }
}
