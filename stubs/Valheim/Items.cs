// Stand-in for Valheim's items and building: ItemDrop, Inventory, Container, ObjectDB, recipes, pieces, stations, drops.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2i other && Equals(other); }
    public override int GetHashCode() { return x * 7919 ^ y; }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.Equals(b); }
    public static bool operator !=(Vector2i a, Vector2i b) { return !a.Equals(b); }
    public override string ToString() { return x + "," + y; }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public float m_weight = 1f;
        public float m_food;
        public float m_attackForce;
        public int m_variants;
        public Sprite[] m_icons = new Sprite[0];
        public PieceTable m_buildPieces;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight(int stackOverride = -1) { return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack); }
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    /// <summary>Another peer asks to own the item to pick it up; the owner hands it over.</summary>
    public void RPC_RequestOwn(long uid)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid);
    }
}

public class Inventory
{
    private readonly string m_name;
    private int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public int CountItems(string name) { return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }
    public void UpdateTotalWeight() { m_totalWeight = m_inventory.Sum(i => i.GetWeight()); }

    /// <summary>Puts the item in the first free cell; false when the inventory is full.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        // This stub only places the item in the first empty cell and never adds it to an existing
        // stack of the same item, unlike the game's inventory, which fills matching stacks before
        // it takes a new cell.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                {
                    item.m_gridPos = new Vector2i(x, y);
                    m_inventory.Add(item);
                    Changed();
                    return true;
                }
        return false;
    }

    public void RemoveItem(ItemDrop.ItemData item) { if (m_inventory.Remove(item)) Changed(); }

    /// <summary>Takes the amount of the named item from its stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take; amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
            if (amount == 0) break;
        }
        Changed();
    }

    private void Changed()
    {
        UpdateTotalWeight();
        if (m_onChanged != null) m_onChanged();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab == null ? "" : item.m_dropPrefab.name);
            pkg.Write(item.m_stack); pkg.Write(item.m_quality); pkg.Write(item.m_variant);
            pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> data in item.m_customData) { pkg.Write(data.Key); pkg.Write(data.Value); }
        }
    }

    /// <summary>Replaces the contents with the saved items, each made from its prefab in ObjectDB.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab == null ? new ItemDrop.ItemData() : prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt(); item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_customData = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab != null) m_inventory.Add(item);
        }
        Changed();
    }
}

public class Container : MonoBehaviour
{
    /// <summary>
    /// This stub has only Private and Public, unlike the game, which also has a Group setting.
    /// </summary>
    public enum PrivacySetting { Private, Public }
    public string m_name = "Container";
    public int m_width = 4, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_inUse;
    private string m_loaded = "";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        Load();
        m_inventory.m_onChanged = Save;
    }

    public Inventory GetInventory() { return m_inventory; }
    public bool IsInUse() { return m_inUse; }
    public void SetInUse(bool inUse) { m_inUse = inUse; }
    public bool CheckAccess(long playerID) { return m_privacy == PrivacySetting.Public || m_piece == null || m_piece.GetCreator() == playerID; }

    /// <summary>Reads the contents saved in the ZDO when they changed since the last read.</summary>
    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        string items = m_nview.GetZDO().GetString("items", "");
        if (items == m_loaded) return false;
        m_loaded = items;
        m_inventory.Load(new ZPackage(Convert.FromBase64String(items)));
        return true;
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loaded = Convert.ToBase64String(pkg.GetArray());
        m_nview.GetZDO().Set("items", m_loaded);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i != null && i.name == name); }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation;

    /// <summary>
    /// The amount made, what the requirements need at that quality and, for a recipe that takes only
    /// one of its ingredients, the first of them that the local player has enough of.
    /// </summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0; singleReqItem = null;
        Inventory inventory = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
        foreach (Piece.Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null) continue;
            int amount = requirement.GetAmount(quality) * craftMultiplier;
            need += amount;
            if (m_requireOnlyOneIngredient && singleReqItem == null && inventory != null && inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) >= amount)
                singleReqItem = requirement.m_resItem.m_itemData;
        }
        return m_amount * craftMultiplier;
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;
        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }

    public string m_name = "";
    public string m_description = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    private long m_creator;

    public long GetCreator() { return m_creator; }
    public void SetCreator(long uid) { m_creator = uid; }

    /// <summary>Drops what the piece was built from where it stands, unless it was built with cheats.</summary>
    public void DropResources()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && CheatUtils.IsCheated(view.GetZDO(), false)) return;
        foreach (Requirement requirement in m_resources)
            for (int i = 0; requirement.m_resItem != null && i < requirement.m_amount; i++) UnityEngine.Object.Instantiate(requirement.m_resItem, transform.position, Quaternion.identity);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public float m_extraRangePerLevel = 4f;
    public bool m_upgrader;
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

[Serializable]
public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
    }

    public List<DropData> m_drops = new List<DropData>();

    /// <summary>
    /// Every entry in m_drops gives exactly one item, with a stack of m_stackMin (at least 1), in
    /// list order. The game's drop table instead rolls a drop chance, picks entries at random by
    /// weight, and picks each stack size at random between a minimum and a maximum.
    /// </summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var toDrop = new List<ItemDrop.ItemData>();
        foreach (DropData data in m_drops) AddItemToList(toDrop, data);
        return toDrop;
    }

    private static void AddItemToList(List<ItemDrop.ItemData> toDrop, DropData data)
    {
        ItemDrop.ItemData item = data.m_item.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = data.m_item;
        item.m_stack = Math.Max(1, data.m_stackMin);
        toDrop.Add(item);
    }
}
