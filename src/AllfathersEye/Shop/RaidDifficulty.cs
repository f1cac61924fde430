namespace AllfathersEye.Shop
{
    /// <summary>Which raid a purchase starts, measured against the bosses the world has beaten.</summary>
    public enum RaidDifficulty
    {
        /// <summary>One boss tier below what the world has beaten.</summary>
        Gentle,

        /// <summary>At the world's own level.</summary>
        Matched,

        /// <summary>Freely from everything unlocked.</summary>
        Anything
    }
}
