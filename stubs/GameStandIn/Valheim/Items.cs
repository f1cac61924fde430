// Stands in for Valheim's things and their database: ObjectDB (item prefabs and status effects),
// ItemDrop with its ItemData/SharedData, Inventory (a grid of stacks), Vector2i, StatusEffect and
// SEMan (the effects on a character), Piece and PieceTable (what the hammer builds), and the few
// piece behaviours the content carries (CraftingStation, PrivateArea, Sign).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() { return x + "," + y; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) { return GetItemPrefab(name.GetStableHashCode()); }

    public GameObject GetItemPrefab(int hash)
    {
        GameObject item;
        return m_itemByHash.TryGetValue(hash, out item) ? item : null;
    }

    public bool TryGetItemPrefab(string name, out GameObject prefab)
    {
        prefab = GetItemPrefab(name);
        return prefab != null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
        {
            if (effect.NameHash() == nameHash) return effect;
        }
        return null;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            return copy;
        }
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        // The bkg sprite is ignored here, so this Inventory keeps no background; the game's
        // Inventory stores the sprite it is given.
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    // Counts by the item's name token, as the game does.
    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) count += item.m_stack;
        }
        return count;
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name) continue;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
    }

    // A new stack of the named item (a prefab of the ObjectDB). At (-1,-1) the stack goes where
    // there is room: with allowStack it first tops up stacks of the same item, with spread an
    // amount above the stack size fills more than one slot. At a given position it goes exactly
    // there, or nowhere. Returns the last stack touched, or null when nothing fitted.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool allowStack, bool spread)
    {
        // The pickedUp argument is never read, since ItemData here has no picked-up flag; the game
        // stores it on the new stack.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0) return null;

        int maxStack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        if (position.x >= 0 && position.y >= 0)
        {
            if (position.x >= m_width || position.y >= m_height || GetItemAt(position.x, position.y) != null) return null;
            return Place(drop, prefab, Math.Min(stack, maxStack), quality, variant, crafterID, crafterName, position);
        }

        ItemDrop.ItemData last = null;
        int left = stack;
        if (allowStack)
        {
            foreach (ItemDrop.ItemData item in m_inventory)
            {
                if (left <= 0) break;
                if (item.m_shared.m_name != drop.m_itemData.m_shared.m_name || item.m_quality != quality || item.m_stack >= maxStack) continue;
                int added = Math.Min(maxStack - item.m_stack, left);
                item.m_stack += added;
                left -= added;
                last = item;
            }
        }

        while (left > 0)
        {
            Vector2i free;
            if (!FindEmptySlot(out free)) break;
            int placed = Math.Min(maxStack, left);
            last = Place(drop, prefab, placed, quality, variant, crafterID, crafterName, free);
            left -= placed;
            if (!spread) break;
        }
        return last;
    }

    private ItemDrop.ItemData Place(ItemDrop drop, GameObject prefab, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position)
    {
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_gridPos = position;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
            }
        }
        slot = new Vector2i(-1, -1);
        return false;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;

    private float m_time;

    public int NameHash() { return name.GetStableHashCode(); }

    public float GetRemaningTime() { return m_ttl > 0f ? m_ttl - m_time : 0f; }

    public void ResetTime() { m_time = 0f; }

    public void UpdateStatusEffect(float dt) { m_time += dt; }

    public bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    // A copy of the ObjectDB's effect goes on the character; one already there starts over when
    // resetTime is set.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return null;
        }

        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (template == null) return null;
        StatusEffect effect = (StatusEffect)UnityEngine.Object.Instantiate(template);
        effect.name = template.name;
        m_statusEffects.Add(effect);
        return effect;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect.NameHash() == nameHash) return effect;
        }
        return null;
    }

    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            m_statusEffects[i].UpdateStatusEffect(dt);
            if (m_statusEffects[i].IsDone()) m_statusEffects.RemoveAt(i);
        }
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8,
        All = 100
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public bool m_groundPiece;
    public bool m_allowedInDungeons;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    // Non-public in the game: the buildable pieces the player knows, one list per category.
    public List<List<Piece>> m_availablePieces = new List<List<Piece>>();

    public void UpdateAvailable(HashSet<string> knownRecipes)
    {
        m_availablePieces.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePieces.Add(new List<Piece>());

        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled || !knownRecipes.Contains(piece.m_name)) continue;
            if ((int)piece.m_category >= 0 && (int)piece.m_category < m_availablePieces.Count)
            {
                m_availablePieces[(int)piece.m_category].Add(piece);
            }
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

// The ward of a guard stone.
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
}

public class Sign : MonoBehaviour
{
    public string m_defaultText = "";
}
