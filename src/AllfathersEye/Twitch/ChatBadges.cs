using System;

namespace AllfathersEye.Twitch
{
    /// <summary>The badges of a chatter that the mod acts on.</summary>
    [Flags]
    public enum ChatBadges
    {
        None = 0,
        Moderator = 1,
        Broadcaster = 2,
        Subscriber = 4,
        Vip = 8
    }
}
