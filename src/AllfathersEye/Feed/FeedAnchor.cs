namespace AllfathersEye.Feed
{
    /// <summary>The screen corner the feed hangs from.</summary>
    public enum FeedAnchor
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
