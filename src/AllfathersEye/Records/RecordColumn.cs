namespace AllfathersEye.Records
{
    /// <summary>A standing on the hall of fame.</summary>
    public enum RecordColumn
    {
        /// <summary>The longest a single named creature of the viewer lived.</summary>
        LongestLife,

        /// <summary>How often the viewer's creatures killed the streamer.</summary>
        StreamerKills,

        /// <summary>All the time the viewer's creatures lived together.</summary>
        TotalTime
    }
}
