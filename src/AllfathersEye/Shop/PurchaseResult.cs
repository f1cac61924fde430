namespace AllfathersEye.Shop
{
    /// <summary>
    /// The outcome of a purchase. Sent between peers as an int, so every number is fixed:
    /// new values go at the end, and none is ever renumbered.
    /// </summary>
    public enum PurchaseResult
    {
        Ok = 0,
        ShopDisabled = 1,
        ActionDisabled = 2,
        Paused = 3,
        NotUnlocked = 4,
        NoPlayer = 5,
        BossNearby = 6,
        Unsafe = 7,
        TooManySpawned = 8,
        ViewerCooldown = 9,
        ActionCooldown = 10,
        CategoryCooldown = 11,
        NotEnoughPoints = 12,

        /// <summary>The host never answered a request it had to carry out.</summary>
        HostSilent = 13,

        /// <summary>
        /// Also stands in for any number a peer sends that this build does not define.
        /// </summary>
        Failed = 14
    }
}
