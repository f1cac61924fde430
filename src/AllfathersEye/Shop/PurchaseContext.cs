using System;

namespace AllfathersEye.Shop
{
    /// <summary>
    /// Everything ShopRules needs to know about the world and the buyer, gathered by the
    /// caller, so the decision itself touches neither the game nor the settings.
    /// </summary>
    public struct PurchaseContext
    {
        /// <summary>
        /// A struct of plain values: it reflects the moment it was filled in, not later changes.
        /// </summary>
        public bool ShopEnabled;
        public bool CategoryEnabled;
        public bool ActionEnabled;
        public bool Paused;

        /// <summary>A living local player is there to receive the action.</summary>
        public bool PlayerReady;

        /// <summary>A living boss is close to the player.</summary>
        public bool BossNearby;

        /// <summary>Below WrathMinHealthPercent, swimming or in the air.</summary>
        public bool Vulnerable;

        public BossTier WorldTier;

        /// <summary>0 means no cap.</summary>
        public int SpawnLimit;
        /// <summary>
        /// Only compared with SpawnLimit when that is above 0.
        /// </summary>
        public int AliveSpawns;

        public int Balance;
        public int Price;

        public TimeSpan ViewerWait;
        public TimeSpan ActionWait;
        public TimeSpan CategoryWait;
    }
}
