/*
 * Carries out shop actions for the local player and checks the whole shop catalog against the
 * running game. Run rejects a missing action or a dead or absent local player, then dispatches on
 * the handler to a helper that looks up an item, creature or status effect by name and applies it;
 * every failure comes back as false with a short reason. Creatures get a spot from SpawnPlacement
 * each, then Create instantiates them, marks them in SpawnRegistry and, when hostile, has Provoke
 * point them at the player. Verify runs every catalog action through Check, which does lookups
 * much like Run's helpers without handing anything out, and prints ok, skip or FAIL lines plus a
 * summary. Say sends result lines to the report callback, or to the log when none is given and
 * debug logging is on.
 */
using System;
using System.Text;
using UnityEngine;

namespace AllfathersEye.Shop
{
    // Carries out a shop action for the local player inside the game. Raids
    // are not run here; they go through the host.
    internal static class ActionRunner
    {
        // Quality of every item handed out through the shop.
        private const int ItemQuality = 1;

        // Runs one action. False with a reason when the game could not carry
        // it out.
        public static bool Run(ActionDefinition action, int amount, Action<string> report, out string failure, BuyerMark buyer = default(BuyerMark))
        {
            // The out parameter has to be assigned on every path; on success it stays an empty
            // string.
            failure = "";
            if (action == null)
            {
                failure = "no action";
                return false;
            }

            // The player is checked once here, so the helpers below take a living local player for
            // granted.
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                failure = "no player";
                return false;
            }

            // Only GiveItem and SpawnCreatures use the amount; Heal, StatusEffect and
            // FillInventory ignore it, and only Spawn receives the buyer mark.
            switch (action.Handler)
            {
                case ActionHandler.GiveItem:
                    return GiveItem(player, action.Parameter, amount, report, out failure);
                case ActionHandler.Heal:
                    return Heal(player, report, out failure);
                case ActionHandler.SpawnCreatures:
                    return Spawn(player, action, amount, report, out failure, buyer);
                case ActionHandler.StatusEffect:
                    return ApplyStatus(player, action.Parameter, report, out failure);
                case ActionHandler.FillInventory:
                    return FillInventory(player, action.Parameter, report, out failure);
                case ActionHandler.Raid:
                    // A raid is started by the host, never locally.
                    failure = "a raid has to go through the host";
                    return false;
                // Any handler value not listed above, such as a new enum member, fails here rather
                // than doing nothing silently.
                default:
                    failure = "unknown handler";
                    return false;
            }
        }

        // Hands the given amount of an item to the player's inventory.
        private static bool GiveItem(Player player, string itemName, int amount, Action<string> report, out string failure)
        {
            failure = "";

            if (ObjectDB.instance == null)
            {
                failure = "no ObjectDB";
                return false;
            }
            GameObject prefab;
            // A false lookup and a lookup that yields a null prefab both count as an unknown item.
            if (!ObjectDB.instance.TryGetItemPrefab(itemName, out prefab) || prefab == null)
            {
                failure = "unknown item '" + itemName + "'";
                return false;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                failure = "no inventory";
                return false;
            }

            // The grid position is (-1, -1) here, whereas FillInventory passes the concrete slot
            // it wants and a different last flag.
            var placed = inventory.AddItem(itemName, amount, ItemQuality, 0, 0L, "", new Vector2i(-1, -1), false, true, true);

            // A null return means nothing was placed, and the whole gift is reported as refused.
            if (placed == null)
            {
                failure = "the game refused to add '" + itemName + "'";
                return false;
            }

            // The line reports the requested amount; it is not read back from the inventory.
            Say(report, "gave " + amount + " " + itemName);
            return true;
        }

        // Every free inventory slot gets a full stack of the item. Anything
        // already in the bag is left alone.
        private static bool FillInventory(Player player, string itemName, Action<string> report, out string failure)
        {
            failure = "";

            if (ObjectDB.instance == null)
            {
                failure = "no ObjectDB";
                return false;
            }
            GameObject prefab;
            if (!ObjectDB.instance.TryGetItemPrefab(itemName, out prefab) || prefab == null)
            {
                failure = "unknown item '" + itemName + "'";
                return false;
            }

            // The ItemDrop data is needed for the stack size, so a prefab without it fails here,
            // while GiveItem never looks at it.
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                failure = "'" + itemName + "' is not an item";
                return false;
            }

            // Row 0 of the inventory is the hotbar and is left out.
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            var inventory = player.GetInventory();
            if (inventory == null)
            {
                failure = "no inventory";
                return false;
            }
            int width = inventory.GetWidth();
            int height = inventory.GetHeight();

            int filled = 0;
            // Starting at y = 1 skips the hotbar row; with a width of 8 and a height of 4, rows 1
            // to 3 are walked, 24 slots at most.
            for (int y = 1; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Occupied slots are skipped, so existing stacks are never topped up or
                    // replaced.
                    if (inventory.GetItemAt(x, y) != null)
                    {
                        continue;
                    }
                    // Each empty slot gets a full stack; stack is at least 1 because of the
                    // Mathf.Max above, so a max stack size of 0 still places one item. Only adds
                    // that return an item are counted.
                    if (inventory.AddItem(itemName, stack, ItemQuality, 0, 0L, "", new Vector2i(x, y), false, true, false) != null)
                    {
                        filled++;
                    }
                }
            }

            // Zero covers both a bag with every non-hotbar slot taken and a game that refused each
            // add; both report the same reason.
            if (filled == 0)
            {
                failure = "no free slot outside the hotbar";
                return false;
            }
            Say(report, "filled " + filled + " slot(s) with " + itemName);
            return true;
        }

        private static bool Heal(Player player, Action<string> report, out string failure)
        {
            failure = "";
            // Anything within half a point of the maximum counts as full: max 100 and health 99.7
            // leave 0.3 missing, so the heal fails with "already at full health".
            float missing = player.GetMaxHealth() - player.GetHealth();
            if (missing <= 0.5f)
            {
                failure = "already at full health";
                return false;
            }
            // Exactly the missing amount is healed; the report rounds it, so 37.6 missing reads
            // "healed 38 hp".
            player.Heal(missing, true);
            Say(report, "healed " + Mathf.RoundToInt(missing) + " hp");
            return true;
        }

        private static bool ApplyStatus(Player player, string statusName, Action<string> report, out string failure)
        {
            failure = "";
            if (ObjectDB.instance == null)
            {
                failure = "no ObjectDB";
                return false;
            }
            // The effect is found by the stable hash of its name, and the same hash is then passed
            // to AddStatusEffect; Check hashes the same way.
            int hash = statusName.GetStableHashCode();
            var effect = ObjectDB.instance.GetStatusEffect(hash);
            if (effect == null)
            {
                failure = "unknown status effect '" + statusName + "'";
                return false;
            }

            var seMan = player.GetSEMan();
            if (seMan == null)
            {
                failure = "no status manager";
                return false;
            }

            seMan.AddStatusEffect(hash, true, 0, 0f, 0);
            Say(report, "applied " + statusName);
            return true;
        }

        // Spawns the creatures near the player, each at its own free spot.
        // Succeeds when at least one of them could be placed.
        private static bool Spawn(Player player, ActionDefinition action, int amount, Action<string> report, out string failure, BuyerMark buyer)
        {
            failure = "";
            if (ZNetScene.instance == null)
            {
                failure = "no ZNetScene";
                return false;
            }
            // Creatures come from the ZNetScene prefab list rather than the ObjectDB, so spawning
            // needs a loaded world.
            var prefab = ZNetScene.instance.GetPrefab(action.Parameter);
            if (prefab == null)
            {
                failure = "unknown creature '" + action.Parameter + "'";
                return false;
            }
            // The prefab must carry a Character; Create checks the instance again after
            // instantiating it.
            if (prefab.GetComponent<Character>() == null)
            {
                failure = "'" + action.Parameter + "' is not a creature";
                return false;
            }

            // A zero or negative amount still spawns one creature: amount 0 gives count 1.
            int count = Mathf.Max(1, amount);
            int made = 0;
            string lastFailure = "";

            // Every creature asks SpawnPlacement for its own spot around the player's current
            // position; a failed spot or creation is skipped, and only the last reason is kept.
            for (int i = 0; i < count; i++)
            {
                Vector3 position;
                string whyNowhere;
                if (!SpawnPlacement.TryFind(player.transform.position, out position, out whyNowhere))
                {
                    lastFailure = whyNowhere;
                    continue;
                }

                string whyCreateFailed;
                var spawned = Create(prefab, position, action.Hostile, player, buyer, out whyCreateFailed);
                if (spawned == null)
                {
                    lastFailure = whyCreateFailed;
                    continue;
                }
                made++;
            }

            // With nothing made, the last recorded reason is reported, or the fallback text if no
            // reason was given. One placed out of three still counts as success and reads "spawned
            // 1 of 3".
            if (made == 0)
            {
                failure = lastFailure.Length > 0 ? lastFailure : "nowhere to put it";
                return false;
            }

            // The line states how many of the requested creatures were made and whether they were
            // set hostile.
            Say(report, "spawned " + made + " of " + count + " " + action.Parameter + (action.Hostile ? " (hostile)" : " (harmless)"));
            return true;
        }

        // Creates one creature and records it in the spawn registry right
        // away; a hostile one is set on the player.
        private static Character Create(GameObject prefab, Vector3 position, bool hostile, Player target, BuyerMark buyer, out string reason)
        {
            reason = "";
            try
            {
                // The creature is instantiated with no rotation; any exception up to the return is
                // caught below and becomes the reason.
                var go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                var character = go.GetComponent<Character>();
                // An instance without a Character is destroyed at once, so nothing unmarked is
                // left in the world.
                if (character == null)
                {
                    UnityEngine.Object.Destroy(go);
                    reason = "spawned object was not a creature";
                    return null;
                }

                // The creature is marked before it is provoked, with its hostile flag and buyer,
                // so it is recorded even if provoking it fails.
                SpawnRegistry.Mark(character, hostile, buyer);

                if (hostile)
                {
                    Provoke(character, target);
                }
                return character;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return null;
            }
        }

        // Alerts a monster and makes the player its target.
        private static void Provoke(Character creature, Player target)
        {
            try
            {
                // Only a MonsterAI can be alerted and given a target; with any other AI the
                // creature stays spawned and marked hostile but is not set on the player. Check
                // reports such hostile actions as broken.
                var monsterAi = creature.GetBaseAI() as MonsterAI;
                if (monsterAi == null)
                {
                    return;
                }
                monsterAi.SetAlerted(true);
                monsterAi.SetTarget(target);
            }
            catch (Exception ex)
            {
                // A failure here is logged only with debug logging on, and Create still returns
                // the creature.
                if (ModConfig.DebugLogging)
                {
                    AllfathersEyePlugin.Log.LogDebug("shop: could not provoke a spawn: " + ex.Message);
                }
            }
        }

        // Checks every shop action against this installation, reports one
        // line per action and a summary, and returns how many are broken.
        public static int Verify(Action<string> report)
        {
            int broken = 0;
            int skipped = 0;
            // Without ZNetScene the loop still runs; creature checks then come back Unavailable
            // and are counted as skipped.
            if (ZNetScene.instance == null)
            {
                report("Not in a world. Items can be checked from here; creatures cannot.");
            }

            foreach (var action in ShopCatalog.Actions)
            {
                string trouble;
                string gameName;
                // The outcome decides the line's prefix: Unavailable is a skip, Broken a FAIL,
                // Good an ok line.
                CheckOutcome outcome = Check(action, out trouble, out gameName);

                string command = ShopCatalog.PrimaryCommand(action) + " (" + action.Id + ")";
                if (outcome == CheckOutcome.Unavailable)
                {
                    skipped++;
                    report(" skip " + command + ": " + trouble);
                    continue;
                }
                if (outcome == CheckOutcome.Broken)
                {
                    broken++;
                    report(" FAIL " + command + ": " + trouble);
                    continue;
                }

                // Two names: what viewers read in chat versus what the game
                // calls the thing.
                string announced = AnnouncedName(action);
                // The game's name is appended only when it is known and does not loosely match the
                // announced name; Same returns true when either is empty, so a missing name never
                // adds the note.
                string also = gameName.Length > 0 && !Same(announced, gameName) ? "  [game says: " + gameName + "]" : "";
                report(" ok   " + command + " -> " + Describe(action) + (announced.Length > 0 ? "  says: " + announced : "") + also);
            }

            // Skipped actions are left out of the total: 20 actions with 4 skipped and 1 broken
            // report "1 of 16 checked actions have a problem".
            int checkable = ShopCatalog.Actions.Count - skipped;
            if (broken > 0)
            {
                report(broken + " of " + checkable + " checked actions have a problem (see above).");
            }
            else if (skipped > 0)
            {
                report("All " + checkable + " checkable actions are fine. " + skipped + " need a loaded world - run this again once you are in one.");
            }
            else
            {
                report("All " + ShopCatalog.Actions.Count + " actions check out against this installation.");
            }
            // The return counts broken actions only; skipped ones do not add to it.
            return broken;
        }

        // What viewers read, resolved the same way as in the game.
        private static string AnnouncedName(ActionDefinition action)
        {
            string name = Texts.Get(action.NameKey);
            // Texts.Get handing back the key itself is taken as no text, so the ok line then has
            // no "says:" part.
            return name.Length > 0 && name != action.NameKey ? name : "";
        }

        // True when either name contains the other once case and umlauts are
        // gone - a loose name like "cowbell" against the game's "Cow Cowbell"
        // must pass.
        private static bool Same(string announced, string gameName)
        {
            // An empty name on either side counts as a match.
            if (announced.Length == 0 || gameName.Length == 0)
            {
                return true;
            }
            string a = Fold(announced);
            string b = Fold(gameName);
            // The match is an ordinal substring test in either direction on the folded strings:
            // "cowbell" is found inside "cow cowbell".
            return a.IndexOf(b, StringComparison.Ordinal) >= 0 || b.IndexOf(a, StringComparison.Ordinal) >= 0;
        }

        // Lower case with umlauts spelled plainly, so German names compare
        // loosely.
        private static string Fold(string value)
        {
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                // Lowering comes first, so capitals fold too: 'Ä' becomes 'ä' and then 'a'. 'ß'
                // turns into two characters, so "Größe" becomes "grosse" and the result can be
                // longer than the input.
                char c = char.ToLowerInvariant(value[i]);
                switch (c)
                {
                    case 'ä': sb.Append('a'); break;
                    case 'ö': sb.Append('o'); break;
                    case 'ü': sb.Append('u'); break;
                    case 'ß': sb.Append("ss"); break;
                    default:  sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Localize(string token)
        {
            // A null or empty token gives an empty name, which the ok line leaves out.
            if (string.IsNullOrEmpty(token))
            {
                return "";
            }
            try
            {
                // Before the game's localization exists, or when it throws, the raw token is
                // returned; localized text has its rich-text tags removed.
                if (Localization.instance != null)
                {
                    return Localization.instance.Localize(token).RemoveRichTextTags();
                }
            }
            catch (Exception)
            {
            }
            return token;
        }

        private enum CheckOutcome { Good, Broken, Unavailable }

        // Unavailable means the installation cannot answer yet - no prefab
        // database before a world, no ObjectDB before the game's own setup.
        private static CheckOutcome Check(ActionDefinition action, out string trouble, out string gameName)
        {
            trouble = "";
            gameName = "";
            switch (action.Handler)
            {
                // A heal needs no lookup, so it checks out in any state.
                case ActionHandler.Heal:
                    return CheckOutcome.Good;
                // A raid is only checked for a running event system; the raid name itself is not
                // looked up here.
                case ActionHandler.Raid:
                    // Nothing to look up before a world is loaded.
                    if (RandEventSystem.instance == null)
                    {
                        trouble = "needs a loaded world";
                        return CheckOutcome.Unavailable;
                    }
                    return CheckOutcome.Good;
                case ActionHandler.GiveItem:
                case ActionHandler.FillInventory:
                    // Item prefabs live in the ObjectDB.
                    if (ObjectDB.instance == null)
                    {
                        trouble = "needs the item database, which is not up yet";
                        return CheckOutcome.Unavailable;
                    }
                    GameObject itemPrefab;
                    if (!ObjectDB.instance.TryGetItemPrefab(action.Parameter, out itemPrefab) || itemPrefab == null)
                    {
                        trouble = "item '" + action.Parameter + "' does not exist";
                        return CheckOutcome.Broken;
                    }
                    var drop = itemPrefab.GetComponent<ItemDrop>();
                    if (drop == null)
                    {
                        trouble = "'" + action.Parameter + "' exists but is not an item";
                        return CheckOutcome.Broken;
                    }
                    // Without item data the game name stays empty, and the action still checks
                    // out.
                    if (drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    {
                        gameName = Localize(drop.m_itemData.m_shared.m_name);
                    }
                    return CheckOutcome.Good;
                case ActionHandler.SpawnCreatures:
                    if (ZNetScene.instance == null)
                    {
                        trouble = "needs a loaded world";
                        return CheckOutcome.Unavailable;
                    }
                    var prefab = ZNetScene.instance.GetPrefab(action.Parameter);
                    if (prefab == null)
                    {
                        trouble = "creature '" + action.Parameter + "' does not exist";
                        return CheckOutcome.Broken;
                    }
                    var character = prefab.GetComponent<Character>();
                    if (character == null)
                    {
                        trouble = "'" + action.Parameter + "' exists but is not a creature";
                        return CheckOutcome.Broken;
                    }
                    gameName = Localize(character.m_name);
                    // A hostile spawn needs a MonsterAI, since Provoke can only set a target
                    // through one.
                    if (action.Hostile && prefab.GetComponent<MonsterAI>() == null)
                    {
                        trouble = "'" + action.Parameter + "' has no MonsterAI, so it cannot be made hostile";
                        return CheckOutcome.Broken;
                    }
                    return CheckOutcome.Good;
                case ActionHandler.StatusEffect:
                    if (ObjectDB.instance == null)
                    {
                        trouble = "needs the item database, which is not up yet";
                        return CheckOutcome.Unavailable;
                    }
                    // Looked up with the same stable hash that ApplyStatus uses.
                    var effect = ObjectDB.instance.GetStatusEffect(action.Parameter.GetStableHashCode());
                    if (effect == null)
                    {
                        trouble = "status effect '" + action.Parameter + "' does not exist";
                        return CheckOutcome.Broken;
                    }
                    gameName = Localize(effect.m_name);
                    return CheckOutcome.Good;
            }
            // Reached for any handler value the switch does not list.
            trouble = "unknown handler";
            return CheckOutcome.Broken;
        }

        private static string Describe(ActionDefinition action)
        {
            switch (action.Handler)
            {
                case ActionHandler.Heal:
                    return "full heal";
                case ActionHandler.Raid:
                    return "a raid, started by the host";
                case ActionHandler.FillInventory:
                    return "fill with " + action.Parameter;
                case ActionHandler.StatusEffect:
                    return action.Parameter;
                default:
                    // Covers GiveItem and SpawnCreatures; the amount shown is the one
                    // ModConfig.ShopAmount gives for the action.
                    return ModConfig.ShopAmount(action) + " x " + action.Parameter;
            }
        }

        /// <summary>
        /// Without a report callback the line goes to the log only when debug logging is on;
        /// otherwise it is dropped.
        /// </summary>
        private static void Say(Action<string> report, string line)
        {
            if (report != null)
            {
                report(line);
            }
            else if (ModConfig.DebugLogging)
            {
                AllfathersEyePlugin.Log.LogInfo("shop: " + line);
            }
        }
    }
}
