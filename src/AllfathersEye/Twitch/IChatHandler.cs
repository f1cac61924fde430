namespace AllfathersEye.Twitch
{
    /// <summary>Anything that reads the channel's chat; the plugin hands every message to each in turn.</summary>
    public interface IChatHandler
    {
        void HandleChatMessage(ChatMessage message);
    }
}
