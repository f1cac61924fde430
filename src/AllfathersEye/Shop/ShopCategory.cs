namespace AllfathersEye.Shop
{
    /// <summary>The three shelves of the shop. Each has its own switch, section and cooldown.</summary>
    public enum ShopCategory
    {
        /// <summary>Helps the streamer.</summary>
        Blessing,

        /// <summary>Hurts the streamer; refused near a boss and while vulnerable.</summary>
        Wrath,

        /// <summary>Harmless nuisance.</summary>
        Mischief
    }
}
