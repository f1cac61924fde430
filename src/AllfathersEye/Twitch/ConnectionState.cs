namespace AllfathersEye.Twitch
{
    /// <summary>Where the chat connection stands. Kept in an int by the client, so it is read without a lock.</summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Idle is 0, so a zeroed int reads as Idle.
        /// </summary>
        Idle = 0,
        Connecting,
        Handshaking,
        Joined,
        Reconnecting,
        Failed
    }
}
