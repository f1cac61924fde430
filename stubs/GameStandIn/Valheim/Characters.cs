// Stands in for Valheim's living things: Character (every creature: health, level, death, hover
// name), Humanoid (with an inventory), Player (the local player: name, teleport, tutorials, known
// pieces, input, building, using things), HitData, the AIs (BaseAI, MonsterAI, AnimalAI) and
// Tameable. Members the game keeps non-public but the mod reaches are public here; the methods the
// mod patches are never inlined so a Harmony patch always takes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    // The game splits damage by type; the stand-in needs only the total.
    public float m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() { return m_damage; }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null && attacker.m_nview != null && attacker.m_nview.GetZDO() != null
            ? attacker.m_nview.GetZDO().m_uid
            : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attacker == ZDOID.None || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class Character : MonoBehaviour, Hoverable
{
    private static readonly List<Character> s_characters = new List<Character>();

    private static readonly int s_health = "health".GetStableHashCode();
    private static readonly int s_maxHealth = "max_health".GetStableHashCode();
    private static readonly int s_level = "level".GetStableHashCode();
    private static readonly int s_tamed = "tamed".GetStableHashCode();

    public string m_name = "";
    public bool m_boss;
    public float m_health = 10f;

    // Non-public in the game.
    public ZNetView m_nview;
    public HitData m_lastHit;

    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected int m_level = 1;
    protected bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }

        s_characters.Add(this);
        m_level = m_nview.GetZDO().GetInt(s_level, 1);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(s_health, -1f) < 0f)
        {
            m_nview.GetZDO().Set(s_health, GetMaxHealth());
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
        {
            if (Vector3.Distance(character.transform.position, point) < radius)
            {
                characters.Add(character);
            }
        }
    }

    public virtual bool IsPlayer() { return false; }

    public bool IsBoss() { return m_boss; }

    public virtual bool IsDead() { return m_dead; }

    public bool IsTamed() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_tamed); }

    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_tamed, tamed);
    }

    public int GetLevel() { return m_level; }

    public void SetLevel(int level)
    {
        m_level = level;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(s_level, level);
            SetMaxHealth(m_health * level);
        }
    }

    // The stand-in world is flat land at height 0 with the sea beyond it (ZoneSystem.FindFloor):
    // off the floor is in the air, beyond the land is in the water.
    public bool IsOnGround()
    {
        float floor;
        return ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(transform.position, out floor) && transform.position.y <= floor + 0.1f;
    }

    public bool IsSwimming()
    {
        float floor;
        return ZoneSystem.instance != null && !ZoneSystem.instance.FindFloor(transform.position, out floor);
    }

    public BaseAI GetBaseAI() { return m_baseAI; }

    public SEMan GetSEMan() { return m_seman; }

    public float GetMaxHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_maxHealth, m_health) : m_health;
    }

    public void SetMaxHealth(float health)
    {
        m_nview.GetZDO().Set(s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_health, GetMaxHealth()) : 0f;
    }

    public void SetHealth(float health)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_health, Mathf.Max(0f, health));
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || !m_nview.IsOwner()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    // A hit lands on the creature's owner, which takes the damage and dies at zero health.
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsDead() || GetHealth() <= 0f) return;
        m_lastHit = hit;
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    // What a kill amounts to: a hit for everything the creature has left, from the attacker if any.
    public void Kill(Character attacker = null)
    {
        var hit = new HitData { m_damage = GetHealth() + 1f, m_point = transform.position };
        hit.SetAttacker(attacker);
        Damage(hit);
    }

    // Non-public in the game. The creature is gone with its ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (m_nview.GetZDO() != null && m_nview.IsOwner())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName()
    {
        string name = m_name ?? "";
        return Localization.instance != null ? Localization.instance.Localize(name) : name;
    }

    public virtual string GetHoverText() { return ""; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int s_dead = "dead".GetStableHashCode();
    private static readonly int s_playerName = "playerName".GetStableHashCode();

    public float m_maxInteractDistance = 5f;

    // The pieces this player can build with the tool in hand (the hammer's).
    public PieceTable m_buildPieces;

    // Each player's own; made in Awake, since a copy of the prefab would otherwise share the prefab's.
    private HashSet<string> m_knownRecipes;
    private HashSet<string> m_uniques;
    private HashSet<string> m_shownTutorials;
    private List<string> m_raisedTutorials;

    private bool m_teleporting;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        m_knownRecipes = new HashSet<string>();
        m_uniques = new HashSet<string>();
        m_shownTutorials = new HashSet<string>();
        m_raisedTutorials = new List<string>();
        if (m_nview != null && m_nview.GetZDO() != null) s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    public override bool IsPlayer() { return true; }

    public override bool IsDead() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_dead); }

    public string GetPlayerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_playerName, "") : "";
    }

    public void SetPlayerName(string name) { m_nview.GetZDO().Set(s_playerName, name); }

    public override string GetHoverName() { return GetPlayerName(); }

    // The player's own death: the body stays, marked dead (the game respawns it later).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        if (IsDead()) return;
        m_nview.GetZDO().Set(s_dead, true);
        m_dead = true;
    }

    public bool IsTeleporting() { return m_teleporting; }

    // The game only starts the trip here; the player arrives in a later frame, once the new
    // place has loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead())
        {
            return false;
        }

        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    protected override void Update()
    {
        base.Update();
        if (m_localPlayer != this) return;

        if (m_teleporting)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_teleporting = false;
        }

        if (TakeInput() && Input.GetKeyDown(KeyCode.E))
        {
            Interactable hovering = FindHoverObject();
            if (hovering != null) hovering.Interact(this, false, false);
        }
    }

    // Non-public in the game: whether the player's keys move and act right now.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        bool typing = Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        bool busy = InventoryGui.IsVisible() || Minimap.IsOpen();
        return !typing && !busy && !IsDead() && !IsTeleporting();
    }

    // The nearest thing within reach that can be used.
    public Interactable FindHoverObject()
    {
        Interactable best = null;
        float bestDistance = m_maxInteractDistance;
        foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!(behaviour is Interactable usable) || behaviour is Character) continue;
            float distance = Vector3.Distance(behaviour.transform.position, transform.position);
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = usable;
            }
        }
        return best;
    }

    public bool HaveUniqueKey(string name) { return m_uniques.Contains(name); }

    public void AddUniqueKey(string name) { m_uniques.Add(name); }

    public bool HaveSeenTutorial(string name) { return m_shownTutorials.Contains(name); }

    public void SetSeenTutorial(string name) { m_shownTutorials.Add(name); }

    // Every tutorial that made it past ShowTutorial, in order.
    public List<string> GetRaisedTutorials() { return m_raisedTutorials; }

    // The raven brings a tutorial the player has not seen yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowTutorial(string name, bool force = false)
    {
        if (!force && HaveSeenTutorial(name)) return;
        m_raisedTutorials.Add(name);
        string[] tutorial;
        if (GameContent.Tutorials.TryGetValue(name, out tutorial))
        {
            Raven.AddTempText(name, tutorial[0], tutorial[1], "", false);
        }
    }

    public bool IsRecipeKnown(string name) { return m_knownRecipes.Contains(name); }

    public void AddKnownPiece(Piece piece)
    {
        m_knownRecipes.Add(piece.m_name);
    }

    // Non-public in the game.
    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes);
    }

    public bool HaveRequirements(Piece piece)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) return false;
        }
        return true;
    }

    // Builds a piece from the hammer's menu where the player aims: it must be on the menu and paid
    // for. The game then raises the tutorial of what was placed.
    public GameObject PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        if (piece == null || m_buildPieces == null || !m_buildPieces.m_pieces.Contains(piece.gameObject)) return null;
        if (!IsRecipeKnown(piece.m_name) || !HaveRequirements(piece)) return null;

        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        }

        GameObject placed = Object.Instantiate(piece.gameObject, position, rotation);
        ShowTutorial(Utils.GetPrefabName(placed));
        return placed;
    }
}

public class BaseAI : MonoBehaviour
{
    public EffectList m_alertedEffects = new EffectList();

    protected Character m_character;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public bool IsAlerted() { return m_alerted; }

    // Non-public in the game.
    public virtual void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }
}

public class MonsterAI : BaseAI
{
    // Further than this a creature loses sight of its target.
    private const float ViewRange = 50f;

    private Character m_targetCreature;

    // A creature forgets a target that is dead or far away.
    private void Update()
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead()
            || Vector3.Distance(m_targetCreature.transform.position, transform.position) > ViewRange))
        {
            m_targetCreature = null;
        }
    }

    // Non-public in the game.
    public void SetTarget(Character attacker)
    {
        if (attacker != null && !attacker.IsDead()) m_targetCreature = attacker;
    }

    public Character GetTargetCreature() { return m_targetCreature; }
}

public class AnimalAI : BaseAI
{
}

public class Tameable : MonoBehaviour
{
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public bool IsTamed() { return m_character != null && m_character.IsTamed(); }

    public void Tame()
    {
        if (m_character != null) m_character.SetTamed(true);
    }
}
