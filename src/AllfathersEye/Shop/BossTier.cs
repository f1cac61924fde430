namespace AllfathersEye.Shop
{
    /// <summary>
    /// The furthest boss a world has beaten. The numbers follow the order of the game's
    /// "defeated_" keys (BossProgress), and a higher tier unlocks more of the shop.
    /// </summary>
    public enum BossTier
    {
        None = 0,
        Eikthyr = 1,
        Elder = 2,
        Bonemass = 3,
        Moder = 4,
        Yagluth = 5
    }
}
