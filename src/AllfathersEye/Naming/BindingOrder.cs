namespace AllfathersEye.Naming
{
    // The order two mobs compete for a name binding.
    public static class BindingOrder
    {
        /// <summary>
        /// Whether the first contestant should keep their binding over the
        /// second. A zero tick always loses; on different channels the
        /// earlier bind wins, on the same channel the later one does.
        /// </summary>
        public static bool PrefersFirst(
            long firstTicks, long secondTicks, bool sameChannel, int stableCompare)
        {
            // Zero reads as never bound, so a real bind beats it whichever side holds it.
            if (firstTicks == 0 && secondTicks != 0)
            {
                return false;
            }

            if (secondTicks == 0 && firstTicks != 0)
            {
                return true;
            }

            if (firstTicks != secondTicks)
            {
                // Same channel: 200 beats 100, the newer bind wins. Across channels 100 beats 200,
                // and the first holder keeps it.
                return sameChannel ? firstTicks > secondTicks : firstTicks < secondTicks;
            }

            // Equal ticks fall back to a stable instance order.
            return stableCompare < 0;
        }
    }
}
