// Stands in for the game's own start-up and for the person at the keyboard: builds a world (this
// machine is the server, the local player "Streamer", a handful of creatures nearby, Hugin), loads
// BepInEx plugins as BepInEx does, runs frames, types into the F5 console, presses keys, reads
// what the screen shows and draws the settings window. Used by example/ and by the tests.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

public static class StandInGame
{
    private static readonly List<BaseUnityPlugin> _plugins = new List<BaseUnityPlugin>();
    private static GameObject _world;
    private static GameObject _menu;
    private static string _lastConfig = "";
    private static long _nextSession = 1947328801L;

    // Folder that Paths.ConfigPath points at (the run's own folder); set before LoadPlugin.
    public static string ConfigFolder { get; set; }

    // Where the game's own messages go (raids starting, the raven speaking).
    public static System.Action<string> Output = line => System.Console.WriteLine(line);

    public static void Note(string line)
    {
        if (Output != null) Output("[Game] " + line);
    }

    public static void EnterWorld()
    {
        if (ZNet.instance != null) return;
        GameContent.EnsureBuilt();
        EnsureMenu();

        long session = _nextSession++;
        new ZDOMan(session);
        new ZRoutedRpc(true, session);

        // Built inactive so every part is filled in before its Awake runs.
        _world = new GameObject("_GameMain");
        _world.SetActive(false);
        _world.AddComponent<ZNet>();
        _world.AddComponent<ZNetScene>().m_prefabs.AddRange(GameContent.NetPrefabs);
        ObjectDB db = _world.AddComponent<ObjectDB>();
        db.m_items.AddRange(GameContent.Items);
        db.m_StatusEffects.AddRange(GameContent.StatusEffects);
        RandEventSystem events = _world.AddComponent<RandEventSystem>();
        foreach (RandomEvent ev in GameContent.Events) events.m_events.Add(ev.Clone());
        _world.AddComponent<ZoneSystem>();
        _world.AddComponent<Minimap>();
        _world.AddComponent<Chat>();
        InventoryGui inventory = _world.AddComponent<InventoryGui>();
        inventory.m_player = Panel(inventory, "Player", "woodpanel_playerinventory", 570, 300);
        inventory.m_container = Panel(inventory, "Container", "woodpanel_container", 570, 300);
        inventory.m_crafting = Panel(inventory, "Crafting", "woodpanel_crafting", 580, 560);
        inventory.m_info = Panel(inventory, "Info", "woodpanel_info", 300, 200);
        Image(Panel(inventory, "Close", "button", 96, 32), "mask_round", 64, 64);
        var raven = new GameObject("Raven");
        raven.transform.SetParent(_world.transform, false);
        raven.transform.position = new Vector3(0f, 500f, 0f);
        raven.AddComponent<Raven>().m_randomTexts.AddRange(GameContent.RavenChatter);
        _world.SetActive(true);

        Player player = SpawnPlayer("Streamer", Vector3.zero);
        Player.m_localPlayer = player;
        player.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", new Vector2i(0, 0), false, false, false);
        player.m_buildPieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // A character who has built before knows the game's own pieces.
        foreach (GameObject piece in player.m_buildPieces.m_pieces)
        {
            if (GameContent.NetPrefabs.Contains(piece)) player.AddKnownPiece(piece.GetComponent<Piece>());
        }
        player.UpdateAvailablePiecesList();

        Spawn("Greyling", new Vector3(8f, 0f, 3f));
        Spawn("Boar", new Vector3(-6f, 0f, 7f));
        Spawn("Neck", new Vector3(4f, 0f, -9f));
        Spawn("Deer", new Vector3(-10f, 0f, -5f));
        Spawn("Greydwarf", new Vector3(12f, 0f, 10f));
        Spawn("Skeleton", new Vector3(-3f, 0f, 14f));
    }

    // The world goes away as on logout: every networked object, then the world's systems.
    public static void LeaveWorld()
    {
        if (_world == null) return;
        if (ZNetScene.instance != null)
        {
            foreach (ZNetView view in ZNetScene.instance.GetInstances())
            {
                if (view != null) Object.Destroy(view.gameObject);
            }
        }
        Object.Destroy(_world);
        _world = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        Player.m_localPlayer = null;
    }

    public static T LoadPlugin<T>() where T : BaseUnityPlugin
    {
        EnsureMenu();
        if (!string.IsNullOrEmpty(ConfigFolder)) Paths.ConfigPath = Path.GetFullPath(ConfigFolder);
        Directory.CreateDirectory(Paths.ConfigPath);
        var holder = new GameObject("BepInEx_Manager");
        T plugin = holder.AddComponent<T>();
        _plugins.Add(plugin);
        return plugin;
    }

    // As in the game, the world is left first and the plugins see it go for a frame; then the game closes.
    public static void Quit()
    {
        LeaveWorld();
        Frame();
        foreach (BaseUnityPlugin plugin in _plugins)
        {
            if (plugin != null) Object.Destroy(plugin.gameObject);
        }
        _plugins.Clear();
    }

    public static void Frame() { StandInRuntime.RunFrame(); }

    public static void Wait(float seconds)
    {
        // Unlike a running game, time moves in fixed steps of at most a tenth of a second: 0.25 s
        // gives three frames of about 0.083 s each, and 0 s still runs one frame that advances no
        // time.
        int frames = Mathf.Max(1, Mathf.CeilToInt(seconds * 10f));
        for (int i = 0; i < frames; i++)
        {
            StandInRuntime.Advance(seconds / frames);
            StandInRuntime.RunFrame();
        }
    }

    // Opens the console, runs the line as Enter would, closes it again; returns what it printed.
    public static string Console(string line)
    {
        EnsureMenu();
        global::Console console = global::Console.instance;
        int before = console.GetBuffer().Count;
        bool wasOpen = global::Console.IsVisible();
        console.SetVisible(true);
        try
        {
            console.TryRunCommand(line);
        }
        finally
        {
            console.SetVisible(wasOpen);
        }
        return string.Join("\n", console.GetBuffer().GetRange(before, console.GetBuffer().Count - before));
    }

    public static string Screen => StandInRuntime.ScreenText;

    // What the game shows over each creature in the world.
    public static string Hover()
    {
        var lines = new List<string>();
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsPlayer()) continue;
            lines.Add(character.GetHoverName());
        }
        return string.Join("\n", lines);
    }

    public static void PressKey(KeyCode key) { StandInRuntime.PressKey(key); }

    public static string DrawConfig()
    {
        var parts = new List<string>();
        foreach (BaseUnityPlugin plugin in _plugins)
        {
            if (plugin != null) parts.Add(ConfigurationManager.ConfigurationManager.Draw(plugin.Config));
        }
        _lastConfig = string.Join("\n", parts);
        return _lastConfig;
    }

    // The press lands on the next draw of a button with that text; true when one was on show.
    public static bool Click(string text)
    {
        StandInRuntime.Click(text);
        return Screen.Contains(text) || _lastConfig.Contains(text);
    }

    public static Character Spawn(string prefab, Vector3 at)
    {
        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (source == null) return null;
        return Object.Instantiate(source, at, Quaternion.identity).GetComponent<Character>();
    }

    // Another player online: the character is in this world, its ZDO belongs to that player's peer.
    public static Player AddPlayer(string name, Vector3 at)
    {
        Player player = SpawnPlayer(name, at);
        player.m_nview.GetZDO().SetOwner(_nextSession++);
        return player;
    }

    private static Player SpawnPlayer(string name, Vector3 at)
    {
        Player player = (Player)Spawn("Player", at);
        player.SetPlayerName(name);
        return player;
    }

    // A panel of the inventory screen with its backdrop image, blank where the art would be.
    private static Transform Panel(InventoryGui inventory, string name, string sprite, int width, int height)
    {
        var panel = new GameObject(name);
        panel.transform.SetParent(inventory.transform, false);
        Image(panel.transform, sprite, width, height);
        return panel.transform;
    }

    private static void Image(Transform panel, string sprite, int width, int height)
    {
        var holder = new GameObject("Bkg");
        holder.transform.SetParent(panel, false);
        Sprite art = Sprite.Create(new Texture2D(width, height), new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f, 0u, 0, sprite.StartsWith("woodpanel") ? new Vector4(16f, 16f, 16f, 16f) : Vector4.zero);
        art.name = sprite;
        holder.AddComponent<UnityEngine.UI.Image>().sprite = art;
    }

    // What lives outside any world: the console.
    private static void EnsureMenu()
    {
        if (_menu != null) return;
        _menu = new GameObject("_Menu");
        _menu.AddComponent<global::Console>();
        _menu.AddComponent<TextInput>();
        Object.DontDestroyOnLoad(_menu);
    }
}
