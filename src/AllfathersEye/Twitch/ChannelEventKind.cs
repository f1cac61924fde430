namespace AllfathersEye.Twitch
{
    /// <summary>What a channel event was; see ChannelEvent.Amount for what its number means.</summary>
    public enum ChannelEventKind
    {
        Subscription,
        Resubscription,
        GiftSubscription,
        Raid,
        Cheer,
        Follow
    }
}
