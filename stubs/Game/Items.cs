// Stand-in for the game's items, inventories, recipes, build pieces and crafting stations: plain
// data plus the lookups and range searches the game does with them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public int m_nameHash;
}
public class SE_Stats : StatusEffect { }

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            return copy;
        }
    }

    public ItemData m_itemData = new ItemData();

    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_itemData.m_shared.m_name) : m_itemData.m_shared.m_name;
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!player.GetInventory().AddItem(m_itemData.Clone())) return false;
        Destroy(gameObject);
        return true;
    }
    public bool UseItem(Humanoid user, ItemData item) => false;
    /// <summary>Puts the item into the world as its drop prefab; amount 0 drops the whole stack.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        int room = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality)
            .Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        room += GetEmptySlots() * item.m_shared.m_maxStackSize;
        return room >= amount;
    }

    /// <summary>Fills stacks of the same item first, then empty slots; false (and nothing added) when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int move = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += move; left -= move;
            if (left == 0) break;
        }
        while (left > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            copy.m_gridPos = FreeSlot();
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>
    /// The x and y arguments are ignored in this stub: the game puts the stack at that grid slot,
    /// while here it goes through the merging AddItem and lands on matching stacks or the first
    /// free slot.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = amount;
        return AddItem(copy);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take; amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    public void Changed() => m_onChanged?.Invoke();

    /// <summary>The stacks as text (name, stack, quality, variant, prefab name), for the network object.</summary>
    public string Save() => string.Join("\n", m_inventory.Select(i => $"{i.m_dropPrefab?.name}|{i.m_stack}|{i.m_quality}|{i.m_variant}|{i.m_gridPos.x}|{i.m_gridPos.y}"));
    public void Load(string data)
    {
        m_inventory.Clear();
        foreach (string line in data.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] p = line.Split('|');
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(p[0]) : null;
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = int.Parse(p[1]); item.m_quality = int.Parse(p[2]); item.m_variant = int.Parse(p[3]);
            item.m_gridPos = new Vector2i(int.Parse(p[4]), int.Parse(p[5]));
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items;
        m_recipes = other.m_recipes;
        m_StatusEffects = other.m_StatusEffects;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.m_nameHash == nameHash);
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category = PieceCategory.Misc;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    private long m_creator;

    /// <summary>
    /// The game also writes the creator to the piece's network object; this stub only keeps it in
    /// the private field.
    /// </summary>
    public void SetCreator(long uid) => m_creator = uid;
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel = 4f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public Transform m_roofCheckPoint;
    public float m_useDistance = 2f;
    public GameObject m_areaMarker;
    public ZNetView m_nview;
    private readonly List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() == null) return;
        m_allStations.Add(this);
    }
    private void OnDestroy() => m_allStations.Remove(this);

    public float GetStationBuildRange() => m_rangeBuild + (GetLevel() - 1) * m_extraRangePerLevel;
    public int GetLevel() => 1 + m_attachedExtensions.Count;
    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use") : m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// The game's station opens the crafting panel on use; this stub does nothing beyond returning
    /// true for a non-repeated use by a Player.
    /// </summary>
    public bool Interact(Humanoid user, bool repeat, bool alt) => !repeat && user is Player;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange()) return station;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null; float bestDistance = float.MaxValue;
        foreach (CraftingStation station in m_allStations)
        {
            if (station == null || station.m_name != name) continue;
            float d = Vector3.Distance(station.transform.position, point);
            if (d < range && d < bestDistance) { best = station; bestDistance = d; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
        foreach (CraftingStation station in m_allStations)
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < range) stations.Add(station);
    }
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public bool m_stack;
    public GameObject m_connectionPrefab;
}

public class Incinerator : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    [Serializable]
    public class IncineratorConversion
    {
        public List<Requirement> m_requirements = new List<Requirement>();
        public ItemDrop m_result;
        public int m_resultAmount = 1;
        public int m_priority;
        public bool m_requireOnlyOneIngredient;
    }

    public List<IncineratorConversion> m_conversions = new List<IncineratorConversion>();
    public Container m_container;
}

public class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
}
