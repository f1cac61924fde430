namespace AllfathersEye.Twitch
{
    /// <summary>How loud a line from the Twitch side is; the plugin maps it onto its own log.</summary>
    public enum ChatLogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
