namespace AllfathersEye.Twitch
{
    /// <summary>The fixed viewer commands (ModCommands has their words).</summary>
    public enum ChatCommand
    {
        Help,
        Soul,
        Points,
        Title,
        Give,
        Take,
        ShopPause,
        ShopResume
    }
}
