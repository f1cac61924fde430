/*
 * Holds the fixed catalog of 32 shop actions and answers lookups against it. The static
 * constructor builds the catalog once into the All array. Chat text is routed by Match, which
 * returns the first action with a command that CommandMatcher.StartsWithCommand accepts. IsListing
 * checks the separate listing words, and IsCommand combines the two checks. ById finds an action
 * by its id, ignoring case, and InCategory filters the actions in catalog order. TryParseCategory
 * and NameKey translate between category words, the enum and its text key. Every lookup walks All
 * from index 0, so catalog order decides which entry wins when more than one could match.
 */
using System.Collections.Generic;
using AllfathersEye.Twitch;

namespace AllfathersEye.Shop
{
    /// <summary>
    /// The closed list of what a vote can do.
    /// </summary>
    public static class ShopCatalog
    {
        /// <summary>Everything a vote can ask for.</summary>
        private static readonly ActionDefinition[] All;

        /// <summary>
        /// Exposes the All array typed as IList, so callers see the same entries in the same order
        /// that the lookups below walk.
        /// </summary>
        public static IList<ActionDefinition> Actions
        {
            get { return All; }
        }

        /// <summary>The words that open the shop listing.</summary>
        public static readonly string[] ListingCommands;

        public static bool IsListing(string text)
        {
            // Null or empty text returns false before ListingCommands is read.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            // Each listing word is tried in order. Text accepted for either "!shop" or "!laden"
            // makes the result true.
            for (var i = 0; i < ListingCommands.Length; i++)
            {
                if (CommandMatcher.StartsWithCommand(text, ListingCommands[i]))
                {
                    return true;
                }
            }
            return false;
        }

        public static ActionDefinition ById(string id)
        {
            // A null or empty id returns null at once.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            for (var i = 0; i < All.Length; i++)
            {
                // The comparison is ordinal but ignores case, so "WOOD" and "wood" both return the
                // wood entry. If two entries shared an id, the earlier one would always be
                // returned.
                if (System.String.Equals(All[i].Id, id, System.StringComparison.OrdinalIgnoreCase))
                {
                    return All[i];
                }
            }
            return null;
        }

        public static ActionDefinition Match(string text)
        {
            // Null or empty text matches no action.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            // Actions are scanned in catalog order, and each action's commands in their listed
            // order. The first command that StartsWithCommand accepts returns its action. So if
            // the text could satisfy commands of two entries, the one earlier in All is returned.
            // A null Commands array on any entry would throw here.
            for (var i = 0; i < All.Length; i++)
            {
                var commands = All[i].Commands;
                for (var c = 0; c < commands.Length; c++)
                {
                    if (CommandMatcher.StartsWithCommand(text, commands[c]))
                    {
                        return All[i];
                    }
                }
            }
            return null;
        }

        /// <summary>True for anything the shop routes, including the listing command.</summary>
        public static bool IsCommand(string text)
        {
            // Action commands are checked before listing words, and either match makes the text a
            // shop command. Null or empty text fails both checks.
            return Match(text) != null || IsListing(text);
        }

        /// <summary>The actions in one category, in catalog order.</summary>
        public static IEnumerable<ActionDefinition> InCategory(ShopCategory category)
        {
            // This is a lazy iterator: nothing is scanned until enumeration starts. Each
            // enumeration walks All again from the start and yields only the entries whose
            // Category equals the argument.
            for (var i = 0; i < All.Length; i++)
            {
                if (All[i].Category == category)
                {
                    yield return All[i];
                }
            }
        }

        /// <summary>The first command an action is bought with, for chat lines that print one.</summary>
        public static string PrimaryCommand(ActionDefinition action)
        {
            // Returns an empty string for a null action or one with no commands. Otherwise it
            // returns the first listed command, such as "!wood" for the wood entry.
            return action == null || action.Commands.Length == 0 ? "" : action.Commands[0];
        }

        public static bool TryParseCategory(string word, out ShopCategory category)
        {
            // The out value is set to Blessing first, so it holds a defined value even when false
            // is returned.
            category = ShopCategory.Blessing;
            if (string.IsNullOrEmpty(word))
            {
                return false;
            }
            // The input is trimmed and lowercased invariantly before the switch, so " Zorn "
            // becomes "zorn" and yields Wrath. "odin" is accepted for Blessing and "loki" for
            // Mischief, alongside the category words. Any word not listed returns false.
            switch (word.Trim().ToLowerInvariant())
            {
                case "blessing":
                case "segen":
                case "odin":
                    category = ShopCategory.Blessing;
                    return true;
                case "wrath":
                case "zorn":
                    category = ShopCategory.Wrath;
                    return true;
                case "mischief":
                case "loki":
                case "schabernack":
                    category = ShopCategory.Mischief;
                    return true;
                default:
                    return false;
            }
        }

        public static string NameKey(ShopCategory category)
        {
            // Only Wrath and Mischief have their own keys. Blessing, and any other enum value,
            // falls through to the default case.
            switch (category)
            {
                case ShopCategory.Wrath:
                    return "shop.category.wrath";
                case ShopCategory.Mischief:
                    return "shop.category.mischief";
                default:
                    return "shop.category.blessing";
            }
        }

        /// <summary>
        /// Runs once, before ShopCatalog is first used, and fills both All and ListingCommands.
        /// Every lookup above depends on both fields being assigned here.
        /// </summary>
        static ShopCatalog()
        {
            // The array length must equal the number of entries, and every slot from 0 through 31
            // is filled below. An unfilled slot would stay null, and ById, Match and InCategory
            // would throw when they read it. To add an action, raise the size and use the next
            // index.
            var list = new ActionDefinition[32];
            // Entries 0 to 8 are Blessing, 9 to 23 are Wrath and 24 to 31 are Mischief. InCategory
            // and Match go through them in this index order. Entries that set no UnlockedAt keep
            // the enum's default value.
            list[0] = new ActionDefinition
            {
                Id = "wood",
                Category = ShopCategory.Blessing,
                Commands = new string[] { "!wood", "!holz" },
                DefaultPrice = 50,
                DefaultAmount = 20,
                Handler = ActionHandler.GiveItem,
                Parameter = "Wood"
            };
            list[1] = new ActionDefinition
            {
                Id = "food",
                Category = ShopCategory.Blessing,
                Commands = new string[] { "!food", "!essen" },
                DefaultPrice = 75,
                DefaultAmount = 3,
                Handler = ActionHandler.GiveItem,
                Parameter = "QueensJam"
            };
            // The ore entries pair higher prices with later UnlockedAt tiers. Copper and tin
            // unlock at Eikthyr for 100, iron at Elder for 200, silver at Bonemass for 300 and
            // blackmetal at Moder for 400.
            list[2] = new ActionDefinition
            {
                Id = "copper",
                Category = ShopCategory.Blessing,
                Commands = new string[] { "!copper", "!kupfer" },
                DefaultPrice = 100,
                DefaultAmount = 5,
                UnlockedAt = BossTier.Eikthyr,
                Handler = ActionHandler.GiveItem,
                Parameter = "CopperOre"
            };
            // A DefaultAmount of 0 makes HasAmount false for this entry, as it does for rested,
            // raid, wet, stones, cold and smoked. Heal also leaves Parameter at its empty default.
            list[3] = new ActionDefinition
            {
                Id = "heal",
                Category = ShopCategory.Blessing,
                Commands = new string[] { "!heal", "!heilen" },
                DefaultPrice = 150,
                DefaultAmount = 0,
                Handler = ActionHandler.Heal
            };
            list[4] = new ActionDefinition
            {
                Id = "rested",
                Category = ShopCategory.Blessing,
                Commands = new string[] { "!rested", "!ausgeruht" },
                DefaultPrice = 100,
                DefaultAmount = 0,
                Handler = ActionHandler.StatusEffect,
                Parameter = "Rested"
            };
            list[5] = new ActionDefinition
            {
                Id = "tin",
                Category = ShopCategory.Blessing,
                Commands = new string[] { "!tin", "!zinn" },
                DefaultPrice = 100,
                DefaultAmount = 5,
                UnlockedAt = BossTier.Eikthyr,
                Handler = ActionHandler.GiveItem,
                Parameter = "TinOre"
            };
            list[6] = new ActionDefinition
            {
                Id = "iron",
                Category = ShopCategory.Blessing,
                Commands = new string[] { "!iron", "!eisen" },
                DefaultPrice = 200,
                DefaultAmount = 5,
                UnlockedAt = BossTier.Elder,
                Handler = ActionHandler.GiveItem,
                Parameter = "IronScrap"
            };
            list[7] = new ActionDefinition
            {
                Id = "silver",
                Category = ShopCategory.Blessing,
                Commands = new string[] { "!silver", "!silber" },
                DefaultPrice = 300,
                DefaultAmount = 5,
                UnlockedAt = BossTier.Bonemass,
                Handler = ActionHandler.GiveItem,
                Parameter = "SilverOre"
            };
            list[8] = new ActionDefinition
            {
                Id = "blackmetal",
                Category = ShopCategory.Blessing,
                Commands = new string[] { "!blackmetal", "!schwarzmetall" },
                DefaultPrice = 400,
                DefaultAmount = 5,
                UnlockedAt = BossTier.Moder,
                Handler = ActionHandler.GiveItem,
                Parameter = "BlackMetalScrap"
            };

            // Every Wrath spawn entry sets Hostile to true, and raid is the only Wrath entry that
            // leaves it false. Mischief spawns such as hares and chickens leave Hostile false too.
            list[9] = new ActionDefinition
            {
                Id = "boar",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!boar", "!eber" },
                DefaultPrice = 75,
                DefaultAmount = 3,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Boar",
                Hostile = true
            };
            list[10] = new ActionDefinition
            {
                Id = "necks",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!necks", "!nixen" },
                DefaultPrice = 50,
                DefaultAmount = 4,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Neck",
                Hostile = true
            };
            // Three commands are listed here, with both the transliterated and the umlaut
            // spelling, as for wolves, chickens and raid. Either form of the word reaches the same
            // action.
            list[11] = new ActionDefinition
            {
                Id = "greylings",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!greylings", "!graeulinge", "!gräulinge" },
                DefaultPrice = 60,
                DefaultAmount = 4,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Greyling",
                Hostile = true
            };
            list[12] = new ActionDefinition
            {
                Id = "greydwarfs",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!greydwarfs", "!grauzwerge" },
                DefaultPrice = 120,
                DefaultAmount = 4,
                UnlockedAt = BossTier.Eikthyr,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Greydwarf",
                Hostile = true
            };
            list[13] = new ActionDefinition
            {
                Id = "skeletons",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!skeletons", "!skelette" },
                DefaultPrice = 140,
                DefaultAmount = 3,
                UnlockedAt = BossTier.Eikthyr,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Skeleton",
                Hostile = true
            };
            list[14] = new ActionDefinition
            {
                Id = "surtlings",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!surtlings", "!surtlinge" },
                DefaultPrice = 180,
                DefaultAmount = 3,
                UnlockedAt = BossTier.Elder,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Surtling",
                Hostile = true
            };
            // Draugr, troll and gjall each carry a single command, and PrimaryCommand still
            // returns it.
            list[15] = new ActionDefinition
            {
                Id = "draugr",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!draugr" },
                DefaultPrice = 200,
                DefaultAmount = 3,
                UnlockedAt = BossTier.Elder,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Draugr",
                Hostile = true
            };
            // A DefaultAmount of 1 still counts as having an amount, since HasAmount only needs a
            // value above zero.
            list[16] = new ActionDefinition
            {
                Id = "troll",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!troll" },
                DefaultPrice = 350,
                DefaultAmount = 1,
                UnlockedAt = BossTier.Elder,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Troll",
                Hostile = true
            };
            list[17] = new ActionDefinition
            {
                Id = "wolves",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!wolves", "!woelfe", "!wölfe" },
                DefaultPrice = 300,
                DefaultAmount = 3,
                UnlockedAt = BossTier.Bonemass,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Wolf",
                Hostile = true
            };
            list[18] = new ActionDefinition
            {
                Id = "golem",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!golem", "!steingolem" },
                DefaultPrice = 450,
                DefaultAmount = 1,
                UnlockedAt = BossTier.Bonemass,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "StoneGolem",
                Hostile = true
            };
            list[19] = new ActionDefinition
            {
                Id = "goblins",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!goblins", "!fulings" },
                DefaultPrice = 400,
                DefaultAmount = 4,
                UnlockedAt = BossTier.Moder,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Goblin",
                Hostile = true
            };
            list[20] = new ActionDefinition
            {
                Id = "deathsquitos",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!deathsquitos", "!todeskitos" },
                DefaultPrice = 450,
                DefaultAmount = 2,
                UnlockedAt = BossTier.Moder,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Deathsquito",
                Hostile = true
            };
            list[21] = new ActionDefinition
            {
                Id = "seekers",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!seekers", "!sucher" },
                DefaultPrice = 600,
                DefaultAmount = 3,
                UnlockedAt = BossTier.Yagluth,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Seeker",
                Hostile = true
            };
            list[22] = new ActionDefinition
            {
                Id = "gjall",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!gjall" },
                DefaultPrice = 800,
                DefaultAmount = 1,
                UnlockedAt = BossTier.Yagluth,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Gjall",
                Hostile = true
            };
            // The raid entry is the only one with NeverInVote set and the only one using the Raid
            // handler. It has no Parameter and a DefaultAmount of 0.
            list[23] = new ActionDefinition
            {
                Id = "raid",
                Category = ShopCategory.Wrath,
                Commands = new string[] { "!raid", "!ueberfall", "!überfall" },
                DefaultPrice = 500,
                DefaultAmount = 0,
                UnlockedAt = BossTier.Eikthyr,
                Handler = ActionHandler.Raid,
                NeverInVote = true
            };

            // The Mischief group starts here. None of its entries set UnlockedAt, and it holds the
            // lowest price in the catalog, 25 for hares.
            list[24] = new ActionDefinition
            {
                Id = "hares",
                Category = ShopCategory.Mischief,
                Commands = new string[] { "!hares", "!hasen" },
                DefaultPrice = 25,
                DefaultAmount = 6,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Hare"
            };
            list[25] = new ActionDefinition
            {
                Id = "chickens",
                Category = ShopCategory.Mischief,
                Commands = new string[] { "!chickens", "!huehner", "!hühner" },
                DefaultPrice = 40,
                DefaultAmount = 8,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Chicken"
            };
            list[26] = new ActionDefinition
            {
                Id = "deer",
                Category = ShopCategory.Mischief,
                Commands = new string[] { "!deer", "!hirsche" },
                DefaultPrice = 40,
                DefaultAmount = 5,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Deer"
            };
            list[27] = new ActionDefinition
            {
                Id = "wet",
                Category = ShopCategory.Mischief,
                Commands = new string[] { "!wet", "!nass" },
                DefaultPrice = 50,
                DefaultAmount = 0,
                Handler = ActionHandler.StatusEffect,
                Parameter = "Wet"
            };
            // Stones is the only entry using the FillInventory handler, and with a DefaultAmount
            // of 0 it has no amount.
            list[28] = new ActionDefinition
            {
                Id = "stones",
                Category = ShopCategory.Mischief,
                Commands = new string[] { "!stones", "!steine" },
                DefaultPrice = 150,
                DefaultAmount = 0,
                Handler = ActionHandler.FillInventory,
                Parameter = "Stone"
            };
            list[29] = new ActionDefinition
            {
                Id = "cold",
                Category = ShopCategory.Mischief,
                Commands = new string[] { "!cold", "!kalt" },
                DefaultPrice = 60,
                DefaultAmount = 0,
                Handler = ActionHandler.StatusEffect,
                Parameter = "Cold"
            };
            list[30] = new ActionDefinition
            {
                Id = "smoked",
                Category = ShopCategory.Mischief,
                Commands = new string[] { "!smoked", "!rauch" },
                DefaultPrice = 70,
                DefaultAmount = 0,
                Handler = ActionHandler.StatusEffect,
                Parameter = "Smoked"
            };
            // Id and Parameter are independent: "piglets" pairs with "Boar_piggy", and ById only
            // ever compares the Id field.
            list[31] = new ActionDefinition
            {
                Id = "piglets",
                Category = ShopCategory.Mischief,
                Commands = new string[] { "!piglets", "!ferkel" },
                DefaultPrice = 35,
                DefaultAmount = 5,
                Handler = ActionHandler.SpawnCreatures,
                Parameter = "Boar_piggy"
            };
            // From here on, All, Actions and every lookup share this single array.
            All = list;

            // ListingCommands is kept apart from All, so Match never returns an action for "!shop"
            // or "!laden". Only IsListing and IsCommand recognise them.
            ListingCommands = new string[] { "!shop", "!laden" };
        }
    }
}
