namespace AllfathersEye.Feed
{
    /// <summary>
    /// What happened to a viewer's creature. Sent between players as a number,
    /// so every value is spelled out and an existing one never changes.
    /// </summary>
    public enum FeedEventKind
    {
        /// <summary>A viewer was given an ordinary creature.</summary>
        NameAssigned = 0,

        /// <summary>A viewer was given a creature that does not fight back.</summary>
        HarmlessAssigned = 1,

        /// <summary>A viewer was given one of the players' tamed creatures.</summary>
        TamedAssigned = 2,

        /// <summary>A viewer was given a boss.</summary>
        BossAssigned = 3,

        /// <summary>A travelling soul found a new creature; the creature named is the one it left.</summary>
        SoulMoved = 4,

        /// <summary>A named creature died without a player's hand in it.</summary>
        Died = 5,

        /// <summary>A player killed a named creature; the other name is that player.</summary>
        DiedToPlayer = 6,

        /// <summary>A named creature killed the streamer; the other name is the player.</summary>
        PlayerKilled = 7,

        /// <summary>A creature bought in the shop killed the streamer; the viewer is the buyer's login.</summary>
        PlayerKilledByShopSpawn = 8,

        /// <summary>A viewer bought something in the shop; the creature slot carries the action's text key.</summary>
        Purchase = 9
    }

    /// <summary>
    /// The groups the kinds fall into, so callers ask what an event means rather
    /// than listing kinds each time.
    /// </summary>
    public static class FeedEventKinds
    {
        /// <summary>
        /// The line a new name gets. A boss counts as one only while bosses may
        /// be named at all; a tamed creature is the players' own before it is
        /// harmless.
        /// </summary>
        public static FeedEventKind ForAssignment(bool isBoss, bool includeBosses, bool isTamed, bool isHarmless)
        {
            if (isBoss && includeBosses)
            {
                return FeedEventKind.BossAssigned;
            }
            if (isTamed)
            {
                return FeedEventKind.TamedAssigned;
            }
            if (isHarmless)
            {
                return FeedEventKind.HarmlessAssigned;
            }
            return FeedEventKind.NameAssigned;
        }

        /// <summary>Every kind ForAssignment can return: a life begins.</summary>
        public static bool IsAssignment(FeedEventKind kind)
        {
            return kind == FeedEventKind.NameAssigned
                || kind == FeedEventKind.HarmlessAssigned
                || kind == FeedEventKind.TamedAssigned
                || kind == FeedEventKind.BossAssigned;
        }

        /// <summary>The streamer died to a viewer's creature, named or bought.</summary>
        public static bool IsPlayerKill(FeedEventKind kind)
        {
            return kind == FeedEventKind.PlayerKilled || kind == FeedEventKind.PlayerKilledByShopSpawn;
        }

        /// <summary>The creature is gone, so its viewer is free for another.</summary>
        public static bool FreesTheName(FeedEventKind kind)
        {
            return kind == FeedEventKind.Died || kind == FeedEventKind.DiedToPlayer;
        }
    }
}
