// Stand-in for the Backpacks mod 1.3.10: bags whose contents are saved in the bag item's own data, one row more per quality.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Backpacks
{
    [BepInPlugin("org.bepinex.plugins.backpacks", "Backpacks", "1.3.10")]
    public class BackpacksPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<int> backpackWeight;
        /// <summary>The bag shown in the inventory screen.</summary>
        public static ItemContainer opened;
        private void Awake() { backpackWeight = Config.Bind("1 - General", "Backpack Weight", 50, "Percent of the contents' weight that a bag carries."); }
    }

    public class ItemContainer
    {
        public Inventory Inventory;
        public ItemDrop.ItemData Item { get; }
        public ItemContainer(ItemDrop.ItemData item) { Item = item; Load(); }

        /// <summary>The saved contents: size and items, in the item's custom data.</summary>
        public string Value
        {
            get { string value; return Item.m_customData.TryGetValue("Backpacks.ItemContainer", out value) ? value : ""; }
            set { Item.m_customData["Backpacks.ItemContainer"] = value; }
        }

        public Vector2i GetDefaultContainerSize() { return new Vector2i(6, 2 + Item.m_quality); }
        public float WeightFactor() { return BackpacksPlugin.backpackWeight.Value / 100f; }

        public void Save()
        {
            var pkg = new ZPackage();
            pkg.Write(Inventory.GetWidth()); pkg.Write(Inventory.GetHeight());
            Inventory.Save(pkg);
            Value = Convert.ToBase64String(pkg.GetArray());
        }

        /// <summary>Reads the saved bag; a bag never saved gets its default size.</summary>
        public void Load()
        {
            ZPackage pkg = Value == "" ? null : new ZPackage(Convert.FromBase64String(Value));
            Vector2i size = pkg == null ? GetDefaultContainerSize() : new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            Inventory = new Inventory("Backpack", null, size.x, size.y);
            if (pkg != null) Inventory.Load(pkg);
            Inventory.m_onChanged = Save;
        }

        public void Open() { Load(); BackpacksPlugin.opened = this; }
        public void Upgraded() { Resize(GetDefaultContainerSize()); }

        /// <summary>Gives the bag the new size when every item keeps its cell.</summary>
        public bool Resize(Vector2i dimensions)
        {
            if (Inventory.GetAllItems().Any(i => i.m_gridPos.x >= dimensions.x || i.m_gridPos.y >= dimensions.y)) return false;
            Traverse.Create(Inventory).Field("m_width").SetValue(dimensions.x);
            Traverse.Create(Inventory).Field("m_height").SetValue(dimensions.y);
            Save();
            return true;
        }
    }
}

namespace ItemDataManager
{
    /// <summary>The data that mods keep on one item, by type and key.</summary>
    public class ItemInfo
    {
        private readonly ItemDrop.ItemData item;
        private readonly Dictionary<string, object> data = new Dictionary<string, object>();
        public ItemInfo(ItemDrop.ItemData item) { this.item = item; }

        /// <summary>The item's data of that type under the key, made from the item on first use.</summary>
        public T Get<T>(string key = "") where T : class
        {
            object value;
            if (!data.TryGetValue(typeof(T).FullName + key, out value)) data[typeof(T).FullName + key] = value = Activator.CreateInstance(typeof(T), item);
            return (T)value;
        }
    }

    public static class ItemExtensions
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> infos = new ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();
        public static ItemInfo Data(this ItemDrop.ItemData item) { return infos.GetValue(item, i => new ItemInfo(i)); }
    }
}
