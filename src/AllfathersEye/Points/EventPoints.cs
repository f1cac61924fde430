using AllfathersEye.Twitch;

namespace AllfathersEye.Points
{
    /// <summary>
    /// What a channel event is worth, given the configured rates.
    /// </summary>
    /// <remarks>
    /// Pure, so the configured numbers are tested rather than trusted.
    /// </remarks>
    public static class EventPoints
    {
        /// <summary>0 for something that carries no money, so the caller has one branch to write.</summary>
        public static int For(ChannelEvent news, EventRates rates)
        {
            if (news == null) return 0;
            switch (news.Kind)
            {
                case ChannelEventKind.Follow:
                    return Clamp(rates.Follow);

                case ChannelEventKind.Subscription:
                case ChannelEventKind.Resubscription:
                    return Clamp(SubValue(news.Tier, rates));

                case ChannelEventKind.GiftSubscription:
                    // Twitch reports how many were gifted; a missing count means one.
                    return Clamp((long)(news.Amount <= 0 ? 1 : news.Amount) * SubValue(news.Tier, rates));

                case ChannelEventKind.Cheer:
                    return Clamp((long)news.Amount * rates.PerBit);

                case ChannelEventKind.Raid:
                    {
                        long value = (long)news.Amount * rates.PerRaider;
                        // A RaidCap of 0 or less means no cap. For example, 50 raiders at 10 each
                        // with a cap of 300 pays 300.
                        long cap = rates.RaidCap > 0 ? rates.RaidCap : long.MaxValue;
                        return Clamp(value < cap ? value : cap);
                    }

                default:
                    return 0;
            }
        }

        private static int SubValue(int tier, EventRates rates)
        {
            if (tier == 3) return rates.SubTier3;
            if (tier == 2) return rates.SubTier2;
            // Any tier other than 2 or 3, including 0, pays the tier 1 rate.
            return rates.SubTier1;
        }

        private static int Clamp(long value)
        {
            // A negative rate or amount pays 0 and never takes points away.
            if (value <= 0) return 0;
            if (value > PointLedger.MaxPoints) return PointLedger.MaxPoints;
            return (int)value;
        }
    }
}
