namespace AllfathersEye
{
    /// <summary>Which chat messages hand a viewer a name.</summary>
    public enum TriggerMode
    {
        /// <summary>Every message, rate limited by CooldownSeconds.</summary>
        AnyMessage,

        /// <summary>Only a chatter's first message per game session.</summary>
        FirstMessage,

        /// <summary>Only messages starting with the configured Command.</summary>
        Command
    }
}
