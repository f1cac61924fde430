// Stands in for Valheim's own content, blank where it would be art: the creature prefabs (with
// their AI, alert sound and health), the player prefab, the items (the Hammer with its piece
// table), the build pieces (guard_stone and its neighbours), the status effects, the raid events,
// the tutorials, Hugin's idle chatter and the English words of the $tokens. Built once per
// process, like the game's assets; every world uses the same prefabs.
using System.Collections.Generic;
using UnityEngine;

public static class GameContent
{
    // Prefabs with a ZNetView, as ZNetScene lists them.
    public static readonly List<GameObject> NetPrefabs = new List<GameObject>();
    // The item prefabs, as ObjectDB lists them.
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
    public static readonly List<RandomEvent> Events = new List<RandomEvent>();

    // Tutorial name -> topic, text (what the raven brings).
    public static readonly Dictionary<string, string[]> Tutorials = new Dictionary<string, string[]>
    {
        { "guard_stone", new[] { "Guard stone", "A guard stone wards your base: nobody else may build or open doors within its ring." } },
        { "hammer", new[] { "Building", "With the hammer you build. Right click for the build menu." } },
        { "workbench", new[] { "Workbench", "A workbench lets you craft and build near it. Keep it under a roof." } }
    };

    public static readonly List<string> RavenChatter = new List<string> { "Hmm...", "Krraa!", "The Allfather is watching." };

    public static readonly Dictionary<string, Dictionary<string, string>> Words = new Dictionary<string, Dictionary<string, string>>
    {
        { "English", new Dictionary<string, string>() }
    };

    private static bool _built;

    public static void EnsureBuilt()
    {
        if (_built) return;
        _built = true;
        // The game's own faces, loaded with its UI.
        foreach (string face in new[] { "AveriaSerifLibre-Bold", "AveriaSerifLibre-Regular", "Norsebold", "Norse" }) new Font(face);
        Dictionary<string, string> en = Words["English"];
        en["KEY_Use"] = "E";
        // Creatures of the game that the stand-in world never spawns, named all the same.
        en["enemy_blob"] = "Blob";
        en["enemy_drake"] = "Drake";
        en["enemy_ghost"] = "Ghost";
        en["enemy_goblinbrute"] = "Fuling berserker";
        en["enemy_greydwarfshaman"] = "Greydwarf shaman";
        en["enemy_leech"] = "Leech";
        en["enemy_lox"] = "Lox";
        en["enemy_serpent"] = "Serpent";
        en["enemy_wraith"] = "Wraith";

        // Prefab, token, English name, health, AI (M monster, A animal), humanoid, boss, tameable.
        Creature("Greyling", "$enemy_greyling", "Greyling", 40f, 'M', false, false, false);
        Creature("Boar", "$enemy_boar", "Boar", 10f, 'M', false, false, true);
        Creature("Boar_piggy", "$enemy_boarpiggy", "Piggy", 10f, 'A', false, false, true);
        Creature("Neck", "$enemy_neck", "Neck", 5f, 'M', false, false, false);
        Creature("Deer", "$enemy_deer", "Deer", 10f, 'A', false, false, false);
        Creature("Hare", "$enemy_hare", "Hare", 10f, 'A', false, false, false);
        Creature("Chicken", "$enemy_chicken", "Chicken", 10f, 'A', false, false, false);
        Creature("Hen", "$enemy_hen", "Hen", 10f, 'A', false, false, false);
        Creature("Greydwarf", "$enemy_greydwarf", "Greydwarf", 40f, 'M', true, false, false);
        Creature("Skeleton", "$enemy_skeleton", "Skeleton", 40f, 'M', true, false, false);
        Creature("Surtling", "$enemy_surtling", "Surtling", 20f, 'M', false, false, false);
        Creature("Draugr", "$enemy_draugr", "Draugr", 100f, 'M', true, false, false);
        Creature("Troll", "$enemy_troll", "Troll", 600f, 'M', true, false, false);
        Creature("Wolf", "$enemy_wolf", "Wolf", 80f, 'M', false, false, true);
        Creature("StoneGolem", "$enemy_stonegolem", "Stone Golem", 1000f, 'M', true, false, false);
        Creature("Goblin", "$enemy_goblin", "Fuling", 175f, 'M', true, false, false);
        Creature("Deathsquito", "$enemy_deathsquito", "Deathsquito", 10f, 'M', false, false, false);
        Creature("Seeker", "$enemy_seeker", "Seeker", 160f, 'M', false, false, false);
        Creature("Gjall", "$enemy_gjall", "Gjall", 1500f, 'M', false, false, false);
        Creature("Eikthyr", "$enemy_eikthyr", "Eikthyr", 500f, 'M', false, true, false);
        Creature("gd_king", "$enemy_gdking", "The Elder", 2500f, 'M', true, true, false);
        Creature("Bonemass", "$enemy_bonemass", "Bonemass", 5000f, 'M', true, true, false);
        Creature("Dragon", "$enemy_dragon", "Moder", 7500f, 'M', false, true, false);
        Creature("GoblinKing", "$enemy_goblinking", "Yagluth", 10000f, 'M', true, true, false);
        Creature("SeekerQueen", "$enemy_seekerqueen", "The Queen", 12500f, 'M', false, true, false);

        GameObject player = StandInRuntime.NewPrefab("Player");
        player.AddComponent<ZNetView>().m_persistent = true;
        Player body = player.AddComponent<Player>();
        body.m_name = "Human";
        body.m_health = 25f;
        NetPrefabs.Add(player);

        Item("Wood", "$item_wood", "Wood", 50);
        Item("Stone", "$item_stone", "Stone", 50);
        Item("QueensJam", "$item_queensjam", "Queens jam", 10);
        Item("CopperOre", "$item_copperore", "Copper ore", 30);
        Item("TinOre", "$item_tinore", "Tin ore", 30);
        Item("IronScrap", "$item_ironscrap", "Scrap iron", 30);
        Item("SilverOre", "$item_silverore", "Silver ore", 30);
        Item("BlackMetalScrap", "$item_blackmetalscrap", "Black metal scrap", 30);
        ItemDrop hammer = Item("Hammer", "$item_hammer", "Hammer", 1);
        PieceTable table = hammer.gameObject.AddComponent<PieceTable>();
        hammer.m_itemData.m_shared.m_buildPieces = table;

        // The hammer's piece table here holds only these five pieces, each costing a single
        // material. The game's hammer offers many more pieces, and many of them need several
        // materials.
        CraftingStation workbench = AddPiece(table, "piece_workbench", "$piece_workbench", "Workbench", global::Piece.PieceCategory.Crafting, null, "Wood", 10).gameObject.AddComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        EffectArea baseArea = workbench.gameObject.AddComponent<EffectArea>();
        baseArea.m_type = EffectArea.Type.PlayerBase;
        baseArea.m_radius = 20f;
        AddPiece(table, "wood_wall", "$piece_woodwall", "Wood wall", global::Piece.PieceCategory.BuildingWorkbench, workbench, "Wood", 2);
        AddPiece(table, "guard_stone", "$piece_guardstone", "Guard stone", global::Piece.PieceCategory.Misc, workbench, "Stone", 5).gameObject.AddComponent<PrivateArea>();
        AddPiece(table, "sign", "$piece_sign", "Sign", global::Piece.PieceCategory.Furniture, workbench, "Wood", 1).gameObject.AddComponent<Sign>();
        AddPiece(table, "itemstand", "$piece_itemstand", "Item stand", global::Piece.PieceCategory.Furniture, workbench, "Wood", 3);

        // ObjectDB gets only these four status effects. The game's own list is much longer and
        // includes effects such as Burning and Poisoned.
        Effect("Rested", "$se_rested_name", "Rested", 480f);
        Effect("Wet", "$se_wet_name", "Wet", 120f);
        Effect("Cold", "$se_cold_name", "Cold", 60f);
        Effect("Smoked", "$se_smoked_name", "Smoked", 10f);

        // The game's raids: who comes, where, and which boss has to be down first.
        Raid("army_eikthyr", "$event_eikthyrarmy_start", "Eikthyr rallies the creatures of the forest", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, "defeated_eikthyr", 90f, "Boar", "Neck");
        Raid("army_theelder", "$event_theelderarmy_start", "The forest is moving...", Heightmap.Biome.BlackForest, "defeated_gdking", 120f, "Greydwarf");
        Raid("foresttrolls", "$event_foresttrolls_start", "The ground is shaking", Heightmap.Biome.BlackForest, "defeated_gdking", 80f, "Troll");
        Raid("skeletons", "$event_skeletons_start", "Skeleton surprise", Heightmap.Biome.BlackForest, "defeated_gdking", 120f, "Skeleton");
        Raid("army_bonemass", "$event_bonemassarmy_start", "A foul smell from the swamp", Heightmap.Biome.Swamp, "defeated_bonemass", 150f, "Draugr");
        Raid("surtlings", "$event_surtlings_start", "There's a smell of sulfur in the air", Heightmap.Biome.Swamp, "defeated_bonemass", 120f, "Surtling");
        Raid("wolves", "$event_wolves_start", "You are being hunted", Heightmap.Biome.Mountain, "defeated_bonemass", 120f, "Wolf");
        Raid("army_moder", "$event_moderarmy_start", "A cold wind blows from the mountains", Heightmap.Biome.Mountain, "defeated_dragon", 150f, "StoneGolem");
        Raid("army_goblin", "$event_goblinarmy_start", "The horde is attacking", Heightmap.Biome.Plains, "defeated_dragon", 120f, "Goblin");
        Raid("army_seekers", "$event_seekers_start", "They sought you out", Heightmap.Biome.Mistlands, "defeated_goblinking", 120f, "Seeker");
        Raid("army_gjall", "$event_gjall_start", "What's that noise?", Heightmap.Biome.Mistlands, "defeated_goblinking", 120f, "Gjall");
    }

    private static void Creature(string prefab, string token, string english, float health, char ai, bool humanoid, bool boss, bool tameable)
    {
        Words["English"][token.Substring(1)] = english;
        GameObject go = StandInRuntime.NewPrefab(prefab);
        go.AddComponent<ZNetView>().m_persistent = true;
        Character character = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        character.m_name = token;
        character.m_health = health;
        character.m_boss = boss;

        BaseAI brain = ai == 'A' ? (BaseAI)go.AddComponent<AnimalAI>() : go.AddComponent<MonsterAI>();
        brain.m_alertedEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Sound("sfx_" + prefab.ToLowerInvariant() + "_alerted"), m_enabled = true } };
        if (tameable) go.AddComponent<Tameable>();
        NetPrefabs.Add(go);
    }

    // A sound effect: a ZSFX with clips, each a second of silence.
    private static GameObject Sound(string name)
    {
        GameObject go = StandInRuntime.NewPrefab(name);
        ZSFX sfx = go.AddComponent<ZSFX>();
        sfx.m_audioClips = new[] { AudioClip.Create(name + "_0", 44100, 1, 44100, false), AudioClip.Create(name + "_1", 44100, 1, 44100, false) };
        sfx.m_minPitch = 0.9f;
        sfx.m_maxPitch = 1.1f;
        go.AddComponent<AudioSource>();
        return go;
    }

    private static ItemDrop Item(string prefab, string token, string english, int stack)
    {
        Words["English"][token.Substring(1)] = english;
        GameObject go = StandInRuntime.NewPrefab(prefab);
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        Items.Add(go);
        NetPrefabs.Add(go);
        return drop;
    }

    private static Piece AddPiece(PieceTable table, string prefab, string token, string english, Piece.PieceCategory category, CraftingStation station, string material, int amount)
    {
        Words["English"][token.Substring(1)] = english;
        GameObject go = StandInRuntime.NewPrefab(prefab);
        go.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_category = category;
        piece.m_craftingStation = station;
        // Each icon is a plain 64 by 64 texture, where the game loads drawn art for its build
        // menu.
        piece.m_icon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        piece.m_icon.name = prefab + "_icon";
        foreach (GameObject item in Items)
        {
            if (item.name == material)
            {
                piece.m_resources = new[] { new global::Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true } };
            }
        }
        table.m_pieces.Add(go);
        NetPrefabs.Add(go);
        return piece;
    }

    private static void Effect(string name, string token, string english, float ttl)
    {
        Words["English"][token.Substring(1)] = english;
        StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = name;
        effect.m_name = token;
        effect.m_ttl = ttl;
        StatusEffects.Add(effect);
    }

    private static void Raid(string name, string token, string english, Heightmap.Biome biome, string key, float duration, params string[] spawns)
    {
        Words["English"][token.Substring(1)] = english;
        var ev = new RandomEvent
        {
            m_name = name,
            m_startMessage = token,
            m_biome = biome,
            m_duration = duration
        };
        ev.m_requiredGlobalKeys.Add(key);
        foreach (string spawn in spawns)
        {
            foreach (GameObject prefab in NetPrefabs)
            {
                if (prefab.name == spawn) ev.m_spawn.Add(new SpawnSystem.SpawnData { m_name = spawn, m_prefab = prefab });
            }
        }
        Events.Add(ev);
    }
}
