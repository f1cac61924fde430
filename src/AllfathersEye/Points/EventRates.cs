namespace AllfathersEye.Points
{
    /// <summary>The configured points for each kind of channel event, handed to EventPoints.</summary>
    public sealed class EventRates
    {
        public int Follow;

        public int SubTier1;

        public int SubTier2;

        public int SubTier3;

        public int PerBit;

        public int PerRaider;

        /// <summary>Most a single raid pays; 0 means no cap.</summary>
        public int RaidCap;
    }
}
