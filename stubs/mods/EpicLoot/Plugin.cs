// Stand-in for the Epic Loot mod 0.15.1 to 0.15.5: crafting material variants, item classifiers, input prompts and the socket overlay key.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.15.5")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<KeyCode> SocketOverlayKey;

        private void Awake()
        {
            SocketOverlayKey = Config.Bind("Input", "SocketOverlayKey", KeyCode.LeftAlt, "Held to show the sockets of an item.");
            var harmony = new Harmony("randyknapp.mods.epicloot");
            harmony.Patch(AccessTools.Method(typeof(ItemDrop), "Awake"), postfix: new HarmonyMethod(typeof(Crafting.ItemDrop_Awake_Patch), "InitializeItemData"));
            harmony.Patch(AccessTools.Method(typeof(Inventory), "Load"), postfix: new HarmonyMethod(typeof(Crafting.Inventory_Load_Patch), "Postfix"));
            harmony.Patch(AccessTools.Method(typeof(Player), "AddKnownItem"), prefix: new HarmonyMethod(typeof(Crafting.Player_AddKnownItem_Patch), "Prefix"));
            harmony.Patch(AccessTools.Method(typeof(Piece), "DropResources"), postfix: new HarmonyMethod(typeof(CraftingV2.Piece_DropResources_Patch), "Postfix"));
        }
    }

    public static class API
    {
        static readonly string[] Rarities = { "Magic", "Rare", "Epic", "Legendary", "Mythic" };

        /// <summary>The rarity index of a crafting material named "$mod_epicloot_&lt;Rarity&gt; ...", -1 for other items.</summary>
        internal static int Rarity(ItemDrop.ItemData item)
        {
            return System.Array.FindIndex(Rarities, r => item.m_shared.m_name.StartsWith("$mod_epicloot_" + r + " "));
        }

        public static bool IsShardStone(ItemDrop.ItemData item) { return item.m_shared.m_name.Contains("$mod_epicloot_assets_shardstone"); }
        public static bool IsRunestone(ItemDrop.ItemData item) { return item.m_shared.m_name.Contains("$mod_epicloot_assets_runestone"); }
        public static bool IsMagicItem(ItemDrop.ItemData item) { return item.m_customData != null && item.m_customData.ContainsKey(MagicItemData.Key); }
        public static bool IsMagicCraftingMaterial(ItemDrop.ItemData item) { return Rarity(item) >= 0; }
    }

    public class MagicItemData
    {
        /// <summary>The custom data under which an item keeps its magic.</summary>
        public const string Key = "EpicLoot.MagicItem";

        /// <summary>Two items stack when they are the same item and neither is magic.</summary>
        public static bool StacksWith(ItemDrop.ItemData item, ItemDrop.ItemData other)
        {
            return item.m_shared.m_name == other.m_shared.m_name && !API.IsMagicItem(item) && !API.IsMagicItem(other);
        }
    }

    /// <summary>A prompt of Epic Loot's own over the inventory (amounts, confirmations).</summary>
    public static class InventoryPromptHost
    {
        public static bool IsOpen { get; set; }
    }
}

namespace EpicLoot.ShardStones
{
    public static class SocketOverlayInput
    {
        /// <summary>The socket overlay key goes down while the inventory is shown, to put a shard in a slot.</summary>
        public static bool IsShardSlotPress(InventoryGui gui)
        {
            return gui != null && gui.m_visible && Input.GetKeyDown(EpicLootPlugin.SocketOverlayKey.Value);
        }
    }
}

// Crafting materials show the variant (icon) of their rarity.
namespace EpicLoot.Crafting
{
    public static class ItemDrop_Awake_Patch
    {
        public static void InitializeItemData(ItemDrop __instance)
        {
            ItemDrop.ItemData item = __instance.m_itemData;
            int rarity = API.Rarity(item);
            if (rarity >= 0) item.m_variant = rarity;
        }
    }

    public static class Inventory_Load_Patch
    {
        public static void Postfix(Inventory __instance)
        {
            foreach (ItemDrop.ItemData item in __instance.GetAllItems())
            {
                int rarity = API.Rarity(item);
                if (rarity >= 0) item.m_variant = rarity;
            }
        }
    }

    public static class Player_AddKnownItem_Patch
    {
        public static void Prefix(ItemDrop.ItemData item)
        {
            int rarity = API.Rarity(item);
            if (rarity >= 0) item.m_variant = rarity;
        }
    }
}

namespace EpicLoot.CraftingV2
{
    public static class Piece_DropResources_Patch
    {
        /// <summary>A piece gives back one of its first resource for each Epic Loot upgrade level bought for it, unless it was built with cheats.</summary>
        public static void Postfix(Piece __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || __instance.m_resources.Length == 0 || view.GetZDO().GetBool(ZDOVars.s_cheated, false)) return;
            for (int level = view.GetZDO().GetInt("EpicLoot_UpgradeLevel"); level > 0; level--)
                Object.Instantiate(__instance.m_resources[0].m_resItem, __instance.transform.position, Quaternion.identity);
        }
    }
}
