using System;

namespace AllfathersEye.Shop
{
    /// <summary>
    /// The pure purchase decision: everything that may stand between a
    /// redemption and its result, in a fixed order. Kept free of Unity
    /// and BepInEx so every refusal path runs as an ordinary test.
    /// </summary>
    public static class ShopRules
    {
        /// <summary>
        /// Evaluate a redeemed action. <paramref name="wait"/> is filled
        /// only for the three cooldown results.
        ///
        /// Order matters: shop on first, then a paused shop, then the
        /// player's own condition, and only then the cooldowns and the
        /// balance.
        /// </summary>
        public static PurchaseResult Evaluate(ActionDefinition action,
            PurchaseContext context, out TimeSpan wait)
        {
            wait = TimeSpan.Zero;
            // A missing action reads as disabled rather than failing.
            if (action == null) return PurchaseResult.ActionDisabled;

            if (!context.ShopEnabled) return PurchaseResult.ShopDisabled;
            // A disabled category or action outranks a pause, so a paused shop still reports
            // switched-off actions as off.
            if (!context.CategoryEnabled || !context.ActionEnabled)
                return PurchaseResult.ActionDisabled;
            if (context.Paused) return PurchaseResult.Paused;
            // The unlock check comes before the player check, so a locked action is refused even
            // with no player ready.
            if (context.WorldTier < action.UnlockedAt) return PurchaseResult.NotUnlocked;
            if (!context.PlayerReady) return PurchaseResult.NoPlayer;

            // Wrath is its own safety class: it is refused near a boss
            // and while the player is vulnerable.
            if (action.Category == ShopCategory.Wrath)
            {
                // When both hold, the boss is reported, not vulnerability.
                if (context.BossNearby) return PurchaseResult.BossNearby;
                if (context.Vulnerable) return PurchaseResult.Unsafe;
            }

            // The spawn cap counts spawns that are still alive.
            if (action.Handler == ActionHandler.SpawnCreatures &&
                context.SpawnLimit > 0 &&
                context.AliveSpawns + Math.Max(1, action.DefaultAmount)
                    > context.SpawnLimit)
                return PurchaseResult.TooManySpawned;

            // Longest remaining cooldown is the one reported.
            var longest = context.ViewerWait;
            // Only a strictly longer wait replaces the current one, so ties go viewer, then
            // action, then category. Example: viewer 20 s, action 45 s, category 45 s reports
            // ActionCooldown with 45 s.
            var result = PurchaseResult.ViewerCooldown;
            if (context.ActionWait > longest)
            {
                longest = context.ActionWait;
                result  = PurchaseResult.ActionCooldown;
            }
            if (context.CategoryWait > longest)
            {
                longest = context.CategoryWait;
                result  = PurchaseResult.CategoryCooldown;
            }
            if (longest > TimeSpan.Zero)
            {
                wait = longest;
                return result;
            }

            // The balance is checked only once every cooldown is clear, so a viewer on cooldown
            // hears about the wait first.
            if (context.Balance < context.Price)
                return PurchaseResult.NotEnoughPoints;

            return PurchaseResult.Ok;
        }

        public static string TextKey(PurchaseResult result)
        {
            switch (result)
            {
                case PurchaseResult.Ok:               return "shop.bought";
                case PurchaseResult.ShopDisabled:     return "shop.closed";
                case PurchaseResult.ActionDisabled:   return "shop.action_off";
                case PurchaseResult.Paused:           return "shop.paused";
                case PurchaseResult.NotUnlocked:      return "shop.locked";
                case PurchaseResult.ViewerCooldown:   return "shop.cooldown.viewer";
                case PurchaseResult.ActionCooldown:   return "shop.cooldown.action";
                case PurchaseResult.CategoryCooldown: return "shop.cooldown.category";
                case PurchaseResult.NotEnoughPoints:  return "shop.too_poor";
                case PurchaseResult.TooManySpawned:   return "shop.too_many";
                case PurchaseResult.BossNearby:       return "shop.boss_nearby";
                case PurchaseResult.Unsafe:           return "shop.unsafe";
                case PurchaseResult.NoPlayer:         return "shop.no_player";
                // Evaluate never returns HostSilent; its text is kept here for callers that report
                // it.
                case PurchaseResult.HostSilent:       return "shop.host_silent";
                // Any value without its own key gets the generic failure text.
                default:                              return "shop.failed";
            }
        }

        /// <summary>
        /// Whole seconds rounded up, in seconds below a minute and whole
        /// minutes above.
        ///
        /// Sub-second waits show as one second rather than zero so the
        /// viewer sees the countdown still moving at the end.
        /// </summary>
        public static string Humanise(TimeSpan wait, string secondsWord,
            string minutesWord)
        {
            // Example: 59.2 s rounds up to 60 s, which moves to minutes and shows 1 minute; 61 s
            // shows 2 minutes.
            int seconds = (int)Math.Ceiling(wait.TotalSeconds);
            // Zero and negative waits also show as one second.
            if (seconds < 1) seconds = 1;
            if (seconds < 60) return seconds + " " + secondsWord;

            int minutes = (int)Math.Ceiling(wait.TotalMinutes);
            return minutes + " " + minutesWord;
        }
    }
}
