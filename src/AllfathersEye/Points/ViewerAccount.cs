using System;

namespace AllfathersEye.Points
{
    /// <summary>
    /// One viewer's wallet.
    /// </summary>
    /// <remarks>
    /// Plain data, and free of Unity and the network, so the rules that spend a
    /// player's money can be tested on their own. <see cref="PointLedger"/> owns the
    /// behaviour.
    /// </remarks>
    public sealed class ViewerAccount
    {
        /// <summary>Lower-cased login. This, and never the display name, identifies them.</summary>
        public string Login = "";

        /// <summary>How they are printed, last seen.</summary>
        public string DisplayName = "";

        /// <summary>
        /// PointLedger keeps this between 0 and PointLedger.MaxPoints. Its subtractions stop at 0
        /// and Credit and Put clamp, but writing the field directly bypasses both.
        /// </summary>
        public int Points;

        /// <summary>When they last wrote in chat. <see cref="DateTime.MinValue"/> is "never".</summary>
        public DateTime LastMessageUtc = DateTime.MinValue;

        /// <summary>For the chat-message bonus's gap.</summary>
        public DateTime LastChatBonusUtc = DateTime.MinValue;

        /// <summary>For the presence payment's interval.</summary>
        public DateTime LastPresencePayUtc = DateTime.MinValue;

        /// <summary>When they last did ANYTHING here, for pruning the ledger.</summary>
        public DateTime LastSeenUtc = DateTime.MinValue;

        /// <summary>
        /// When their one-time follow bonus was paid, or <see cref="DateTime.MinValue"/>
        /// if it never was.
        /// </summary>
        public DateTime FollowPaidUtc = DateTime.MinValue;
    }
}
