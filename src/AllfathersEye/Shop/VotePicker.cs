using System;
using System.Collections.Generic;

namespace AllfathersEye.Shop
{
    // Whose turn it is to be voted on, and what the three options are.
    //
    // EYE's poll is the whole point of it: the chat decides what Odin does to the player, which is where the water-cooler
    // and the clips come from. Pure, so the variety rule is a number and not a feeling.
    public static class VotePicker
    {
        // Which actions may be put to a vote. The same three gates the shop uses to offer an action at all
        // (ActionDefinition.UnlockedAt, ModConfig.ShopPrice, ModConfig.ShopActionEnabled), and for the same reason: a poll
        // that can offer a boss to a player who has not beaten one, or one the operator has switched off, is offering
        // something the room is not allowed to ask for. The counts are not a vote input on purpose. A poll that cannot
        // offer a heal because the player is already full would say nothing while the countdown runs, and "be quiet"
        // reads as a broken chat.
        public static bool Eligible(ActionDefinition action, BossTier reached, int maxPrice, int price, bool enabled)
        {
            // Disabled, never-in-vote and not-yet-unlocked actions are out. A maxPrice of 0 or
            // less means no price cap; with 500, a price of 500 passes and 501 does not.
            if (action == null || !enabled) { return false; }
            if (action.NeverInVote) { return false; }
            if (action.UnlockedAt > reached) { return false; }
            return maxPrice <= 0 || price <= maxPrice;
        }

        // Three options, or fewer when the catalog has not got three that are sayable. Categories are taken in a shuffled
        // order rather than dealt out as blessing/wrath/mischief every time: a poll that is always named "A Wrathful Poll"
        // and then goes on to be eleven seconds of blessings is a small lie every single round, and chat notices.
        public static List<VoteOption> Pick(VoteMood mood, BossTier reached, int maxPrice,
            Func<ActionDefinition, int> priceOf, Func<ActionDefinition, bool> enabledOf, Random luck, List<VoteOption> into)
        {
            // A caller's list is cleared and reused; null gets a new list.
            List<VoteOption> options = into ?? new List<VoteOption>(VoteRound.OptionCount);
            options.Clear();

            List<ActionDefinition> eligible = new List<ActionDefinition>(32);
            IList<ActionDefinition> all = ShopCatalog.Actions;
            for (int i = 0; i < all.Count; i++)
            {
                ActionDefinition a = all[i];
                // A null priceOf falls back to DefaultPrice; a null enabledOf treats every action
                // as enabled.
                int price = priceOf != null ? priceOf(a) : a.DefaultPrice;
                bool enabled = enabledOf == null || enabledOf(a);
                if (Eligible(a, reached, maxPrice, price, enabled)) { eligible.Add(a); }
            }
            // Returns an empty list when nothing is eligible.
            if (eligible.Count == 0) { return options; }

            List<ActionDefinition> chosen = new List<ActionDefinition>(VoteRound.OptionCount);

            if (mood == VoteMood.Mixed)
            {
                List<ShopCategory> order = new List<ShopCategory>(Categories);
                Shuffle(order, luck);
                // A mixed round takes at most one per category, in shuffled order, so option A is
                // not always a blessing.
                for (int i = 0; i < order.Count && chosen.Count < 3; i++)
                {
                    ActionDefinition pick = TakeOne(eligible, order[i], chosen, luck);
                    if (pick != null) { chosen.Add(pick); }
                }
            }
            else
            {
                ShopCategory only = ToCategory(mood);
                // A single-mood round takes up to three distinct actions from that one category.
                while (chosen.Count < VoteRound.OptionCount)
                {
                    ActionDefinition pick = TakeOne(eligible, only, chosen, luck);
                    if (pick == null) { break; }
                    chosen.Add(pick);
                }
            }

            // A category can come up short, and "fewer than three that are sayable" is not a dead poll: the whole catalog the
            // mood asked for may simply not be the catalog the player has unlocked. Top up from anywhere that is left.
            while (chosen.Count < VoteRound.OptionCount)
            {
                ActionDefinition pick = TakeAny(eligible, chosen, luck);
                if (pick == null) { break; }
                chosen.Add(pick);
            }

            for (int i = 0; i < chosen.Count; i++)
            {
                // Letters follow pick order, so the first chosen action is always the first
                // letter.
                options.Add(new VoteOption { ActionId = chosen[i].Id, Letter = RaidAnswer.LetterFor(i) });
            }
            return options;
        }

        // The mood of the next round, by a fixed weighting. Mixed rounds take just over half; blessing, wrath and
        // mischief share the rest equally.
        public static VoteMood Roll(Random luck)
        {
            // Rolls 0 to 54 give Mixed (55%); 55 to 69, 70 to 84 and 85 to 99 give 15% each. A
            // null Random always rolls 0, so always Mixed.
            int roll = luck != null ? luck.Next(100) : 0;
            if (roll < 55) { return VoteMood.Mixed; }
            if (roll < 70) { return VoteMood.Blessing; }
            if (roll < 85) { return VoteMood.Wrath; }
            return VoteMood.Mischief;
        }

        private static ShopCategory ToCategory(VoteMood mood)
        {
            switch (mood)
            {
                case VoteMood.Wrath: return ShopCategory.Wrath;
                case VoteMood.Mischief: return ShopCategory.Mischief;
                // Mixed lands here too, but Pick only calls this for a single mood.
                default: return ShopCategory.Blessing;
            }
        }

        private static readonly ShopCategory[] Categories =
        {
            ShopCategory.Blessing, ShopCategory.Wrath, ShopCategory.Mischief
        };

        private static ActionDefinition TakeOne(List<ActionDefinition> pool, ShopCategory category,
            List<ActionDefinition> already, Random luck)
        {
            List<ActionDefinition> matching = new List<ActionDefinition>(pool.Count);
            for (int i = 0; i < pool.Count; i++)
            {
                // Actions already chosen are skipped, so a round never offers the same action
                // twice.
                if (pool[i].Category != category || already.Contains(pool[i])) { continue; }
                matching.Add(pool[i]);
            }
            if (matching.Count == 0) { return null; }
            // With a null Random the first match is taken, so picks are repeatable.
            return matching[luck != null ? luck.Next(matching.Count) : 0];
        }

        private static ActionDefinition TakeAny(List<ActionDefinition> pool, List<ActionDefinition> already, Random luck)
        {
            List<ActionDefinition> matching = new List<ActionDefinition>(pool.Count);
            for (int i = 0; i < pool.Count; i++)
            {
                if (already.Contains(pool[i])) { continue; }
                matching.Add(pool[i]);
            }
            if (matching.Count == 0) { return null; }
            return matching[luck != null ? luck.Next(matching.Count) : 0];
        }

        private static void Shuffle(List<ShopCategory> list, Random luck)
        {
            // With a null Random the order stays Blessing, Wrath, Mischief.
            if (luck == null) { return; }
            for (int i = list.Count - 1; i > 0; i--)
            {
                // j runs from 0 to i inclusive, so an element may stay where it is and every order
                // is equally likely.
                int j = luck.Next(i + 1);
                ShopCategory temp = list[i];
                list[i] = list[j];
                list[j] = temp;
            }
        }
    }
}
