namespace AllfathersEye.Feed
{
    /// <summary>Whose events the feed shows when several streamers share a world.</summary>
    public enum FeedScope
    {
        All,
        OwnOnly
    }
}
