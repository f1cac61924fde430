// Stands in for the rest of Valheim that the mod touches: random events (RandEventSystem,
// RandomEvent, SpawnSystem.SpawnData), biomes (Heightmap.Biome), the zones with their global keys
// and ground (ZoneSystem), effect areas (EffectArea), the map and its pins (Minimap), the raven
// Hugin (Raven), words ($tokens, Localization), the console (Terminal, Console), chat (Chat),
// text entry (TextInput), the inventory screen (InventoryGui), the hover/use interfaces
// (Hoverable, Interactable), helpers (Utils, StringExtensionMethods) and sound (AudioMan, ZSFX,
// EffectList). No art, no sound output, no physics: the state the mod reads and writes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public static class StringExtensionMethods
{
    // The game's hash: the same number for the same text on every machine and run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                {
                    break;
                }
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }

    public static string RemoveRichTextTags(this string input)
    {
        return Regex.Replace(input, "<.*?>", string.Empty);
    }
}

public static class Utils
{
    // "Boar(Clone)" and "Boar (1)" are both a "Boar".
    public static string GetPrefabName(GameObject gameObject) { return GetPrefabName(gameObject.name); }

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Remove(cut) : name;
    }
}

public class Localization
{
    private static Localization m_instance;

    public static event Action OnLanguageChange;

    private static readonly Regex s_tokens = new Regex("\\$([A-Za-z0-9_]+)");

    private string m_language = "English";
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // Made on first use, as in the game: it is there before any world.
    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    public string GetSelectedLanguage() { return m_language; }

    public bool SetupLanguage(string language)
    {
        Dictionary<string, string> words;
        if (!GameContent.Words.TryGetValue(language, out words)) return false;
        m_language = language;
        m_translations = words;
        return true;
    }

    public void SetLanguage(string language)
    {
        if (SetupLanguage(language) && OnLanguageChange != null) OnLanguageChange();
    }

    // Every $token becomes its word; an unknown one is shown in brackets, as the game does.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_tokens.Replace(text, match =>
        {
            string word;
            return m_translations.TryGetValue(match.Groups[1].Value, out word) ? word : "[" + match.Groups[1].Value + "]";
        });
    }
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }
}

public class SpawnSystem
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_devDisabled;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public List<string> m_altRequiredPlayerKeysAny = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();

    public Vector3 m_pos;
    public float m_time;

    public RandomEvent Clone()
    {
        var copy = (RandomEvent)MemberwiseClone();
        copy.m_spawn = new List<SpawnSystem.SpawnData>(m_spawn);
        return copy;
    }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();

    private RandomEvent m_randomEvent;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The running event runs out after its duration.
    private void Update()
    {
        if (m_randomEvent == null) return;
        m_randomEvent.m_time += Time.deltaTime;
        if (m_randomEvent.m_time > m_randomEvent.m_duration) SetRandomEvent(null, Vector3.zero);
    }

    public RandomEvent GetCurrentRandomEvent() { return m_randomEvent; }

    public RandomEvent GetEvent(string name)
    {
        foreach (RandomEvent candidate in m_events)
        {
            if (candidate.m_name == name && candidate.m_enabled) return candidate;
        }
        return null;
    }

    // A player is ready when alive and holding one of the player keys the event asks for (if any).
    public bool PlayerIsReadyForEvent(Player player, RandomEvent ev)
    {
        if (player == null || player.IsDead()) return false;
        if (ev.m_altRequiredPlayerKeysAny.Count == 0) return true;
        foreach (string key in ev.m_altRequiredPlayerKeysAny)
        {
            if (player.HaveUniqueKey(key)) return true;
        }
        return false;
    }

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = GetEvent(name);
        if (ev != null) SetRandomEvent(ev.Clone(), pos);
    }

    public void ResetRandomEvent() { SetRandomEvent(null, Vector3.zero); }

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_randomEvent != null && m_randomEvent.m_endMessage.Length > 0) StandInGame.Note(Localization.instance.Localize(m_randomEvent.m_endMessage));
        m_randomEvent = ev;
        if (ev == null) return;
        ev.m_pos = pos;
        ev.m_time = 0f;
        StandInGame.Note(Localization.instance.Localize(ev.m_startMessage) + " (" + ev.m_name + ")");
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }

    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLowerInvariant()); }

    public void RemoveGlobalKey(string name) { m_globalKeys.Remove(name.ToLowerInvariant()); }

    public List<string> GetGlobalKeys() { return new List<string>(m_globalKeys); }

    // The stand-in world is flat land at height 0 with the sea beyond 5000 m.
    public bool FindFloor(Vector3 p, out float height)
    {
        height = 0f;
        return new Vector2(p.x, p.z).magnitude < 5000f;
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type;

    // The game takes the size from the area's collider.
    public float m_radius = 10f;

    private void Awake() { s_allAreas.Add(this); }

    private void OnDestroy() { s_allAreas.Remove(this); }

    public static EffectArea IsPointInsideNoMonsterArea(Vector3 p) { return IsPointInsideArea(p, Type.NoMonsters, 0f); }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if ((area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) <= area.m_radius + radius) return area;
        }
        return null;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    public List<PinData> m_pins = new List<PinData>();

    private bool m_largeMapOpen;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // M opens and closes the large map.
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.M) && Player.m_localPlayer != null && !Console.IsVisible()) m_largeMapOpen = !m_largeMapOpen;
    }

    public static bool IsOpen() { return instance != null && instance.m_largeMapOpen; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default(Splatform.PlatformUserID))
    {
        var pin = new PinData
        {
            m_name = name,
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }
}

public class Raven : MonoBehaviour
{
    [Serializable]
    public class RavenText
    {
        public bool m_alwaysSpawn = true;
        public bool m_munin;
        public int m_priority;
        public string m_key = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
        public bool m_static;
    }

    // Non-public in the game.
    public static Raven m_instance;
    public static List<RavenText> m_tempTexts = new List<RavenText>();

    public RavenText m_currentText;
    public bool m_hasTalked;
    // What it said on this landing; m_currentText may have been swapped since.
    private RavenText m_saidText;
    // Older game builds set this once the player had read the dialog; current ones have no such
    // state, so it stays false here.
    public bool m_dialogShown;

    public List<string> m_randomTexts = new List<string>();
    public float m_talkDelay = 1f;
    public float m_randomTextInterval = 8f;
    public float m_idleTime = 30f;

    private bool m_spawned;
    private float m_spawnedAt;
    private float m_talkedAt;
    private float m_nextRandomTextAt;

    private void Awake() { m_instance = this; }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsInstantiated() { return m_instance != null; }

    // Non-public in the game.
    public bool IsSpawned() { return m_spawned; }

    public static void AddTempText(string key, string topic, string text, string label, bool munin)
    {
        if (key.Length > 0)
        {
            foreach (RavenText existing in m_tempTexts)
            {
                if (existing.m_key == key) return;
            }
        }
        m_tempTexts.Add(new RavenText { m_key = key, m_topic = topic, m_text = text, m_label = label, m_munin = munin });
    }

    // The raven lands by the player when it has something to tell, tells it, chatters a while and
    // flies off again; early when another text waits, so it lands again to tell that one.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float now = Time.time;

        if (!m_spawned)
        {
            RavenText text = FindSpawnText(player);
            if (text == null) return;
            m_currentText = text;
            m_spawned = true;
            m_hasTalked = false;
            m_spawnedAt = now;
            transform.position = player.transform.position + new Vector3(2f, 0f, 2f);
            return;
        }

        if (!m_hasTalked)
        {
            if (now >= m_spawnedAt + m_talkDelay) Talk();
            return;
        }

        if (now >= m_talkedAt + m_idleTime || HasUnsaidText(player))
        {
            FlyAway();
            return;
        }

        if (now >= m_nextRandomTextAt && m_randomTexts.Count > 0)
        {
            m_nextRandomTextAt = now + m_randomTextInterval;
            Say("", m_randomTexts[UnityEngine.Random.Range(0, m_randomTexts.Count)], false, false, false);
        }
    }

    private static RavenText FindSpawnText(Player player)
    {
        RavenText best = null;
        foreach (RavenText text in m_tempTexts)
        {
            if (text.m_key.Length > 0 && player.HaveSeenTutorial(text.m_key)) continue;
            if (best == null || text.m_priority > best.m_priority) best = text;
        }
        return best;
    }

    private bool HasUnsaidText(Player player)
    {
        foreach (RavenText text in m_tempTexts)
        {
            if (text != m_saidText && (text.m_key.Length == 0 || !player.HaveSeenTutorial(text.m_key))) return true;
        }
        return false;
    }

    private void Talk()
    {
        if (m_currentText == null) return;
        m_saidText = m_currentText;
        if (m_currentText.m_key.Length > 0) Player.m_localPlayer.SetSeenTutorial(m_currentText.m_key);
        m_hasTalked = true;
        m_talkedAt = Time.time;
        m_nextRandomTextAt = m_talkedAt + m_randomTextInterval;
        Say(m_currentText.m_topic, m_currentText.m_text, false, true, true);
    }

    private void FlyAway()
    {
        if (m_saidText != null && !m_saidText.m_static) m_tempTexts.Remove(m_saidText);
        m_saidText = null;
        m_currentText = null;
        m_spawned = false;
        m_hasTalked = false;
        transform.position = new Vector3(0f, 500f, 0f);
    }

    // Non-public in the game: the text bubble over the raven.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Say(string topic, string text, bool showName, bool longLook, bool large)
    {
        if (topic.Length > 0)
        {
            text = "<color=orange>" + topic + "</color>\n" + text;
        }
        if (Chat.instance != null)
        {
            Chat.instance.SetNpcText(gameObject, Vector3.up * 1.5f, 20f, longLook ? 20f : 10f, "", text, large);
        }
    }
}

public abstract class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(' ');
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret, bool allowInDevBuild, bool remoteCommand)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args) { action(args); }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    protected readonly List<string> m_chatBuffer = new List<string>();

    public void AddString(string text) { m_chatBuffer.Add(text); }

    public List<string> GetBuffer() { return m_chatBuffer; }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // skipAllowedCheck is ignored, and IsCheat and OnlyServer are never checked, so every
        // registered command runs; the game refuses cheat commands until devcommands is turned on.
        string[] words = text.Split(' ');
        ConsoleCommand command;
        if (commands.TryGetValue(words[0].ToLower(), out command))
        {
            command.RunAction(new ConsoleEventArgs(text, this));
        }
        else if (!silentFail)
        {
            AddString("'" + words[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
        }
    }
}

public class Console : Terminal
{
    private static Console m_instance;

    private bool m_visible;

    public static Console instance => m_instance;

    private void Awake() { m_instance = this; }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    // F5 opens and closes the console.
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
    }

    public static bool IsVisible() { return m_instance != null && m_instance.m_visible; }

    public void SetVisible(bool visible) { m_visible = visible; }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public class NpcText
    {
        public string m_speaker;
        public string m_text;
        public float m_shownAt;
    }

    private bool m_hasFocus;

    public readonly List<NpcText> m_npcTexts = new List<NpcText>();

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() { return m_hasFocus; }

    public void SetFocus(bool focus) { m_hasFocus = focus; }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // Only the speaker and text are kept; offset, cullDistance, ttl, topic and large are
        // ignored, and entries stay in m_npcTexts, whereas the game shows the text above the
        // talker and drops it after ttl seconds.
        m_npcTexts.Add(new NpcText { m_speaker = Utils.GetPrefabName(talker), m_text = text, m_shownAt = Time.time });
        StandInGame.Note(Utils.GetPrefabName(talker) + " says: " + text.RemoveRichTextTags().Replace("\n", " | "));
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private bool m_visible;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show() { m_visible = true; }

    public void Hide() { m_visible = false; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    // The panels of the inventory screen.
    public Transform m_player;
    public Transform m_container;
    public Transform m_crafting;
    public Transform m_info;

    private bool m_visible;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Tab opens and closes the inventory.
    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Tab)) return;
        if (m_visible) Hide();
        else if (Player.m_localPlayer != null && !Console.IsVisible()) Show();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Show() { m_visible = true; }

    public void Hide() { m_visible = false; }
}

public static class AudioMan
{
    private static float s_sfxVolume = 1f;

    public static float GetSFXVolume() { return s_sfxVolume; }

    public static void SetSFXVolume(float volume) { s_sfxVolume = volume; }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        // scale and variant are ignored here, so every enabled prefab is made at its own size; the
        // game can scale the objects it makes and skips effects set for another variant.
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}
