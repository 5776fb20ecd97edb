/*
 * Binds a switch and, only when Epic Loot 0.15.1 is loaded, rewrites three of its methods so that
 * their one store to ItemData.m_variant passes through SetCraftingMaterialVariant. That method
 * turns a nonzero variant on a single-variant shard stone into 0 and stores every other value
 * unchanged. NormalizedShardVariants counts the corrections.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

public partial class ProfileCompatibilityFix : BaseUnityPlugin
{
    static ConfigEntry<bool> fixShardVariant;
    public static int NormalizedShardVariants { get; private set; }

    void InstallShardVariantFix()
    {
        fixShardVariant = Config.Bind("Compatibility", "Fix Epic Loot Shard Visual Variants", true, "Epic Loot 0.15.1: use the sole available visual variant for shard stones when rarity initialization assigns an out-of-range index. Preserves rarity, custom data, powers, item counts and valid variants.");
        PluginInfo epicLoot;
        if (!Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot", out epicLoot) || epicLoot.Metadata.Version != new Version(0, 15, 1))
            return;
        Assembly assembly = epicLoot.Instance.GetType().Assembly;
        string[][] patches = new[]
        {
            new[] { "EpicLoot.Crafting.ItemDrop_Awake_Patch", "InitializeItemData" },
            new[] { "EpicLoot.Crafting.Inventory_Load_Patch", "Postfix" },
            new[] { "EpicLoot.Crafting.Player_AddKnownItem_Patch", "Prefix" }
        };
        foreach (string[] item in patches)
        {
            Type type = assembly.GetType(item[0], true);
            harmony.Patch(AccessTools.Method(type, item[1]), transpiler: new HarmonyMethod(typeof(ProfileCompatibilityFix), "CorrectShardVariantAssignment"));
        }
        Logger.LogInfo("Epic Loot 0.15.1 shard visual-variant assignment fix ready.");
    }

    public static IEnumerable<CodeInstruction> CorrectShardVariantAssignment(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        FieldInfo variant = AccessTools.Field(typeof(ItemDrop.ItemData), "m_variant");
        int count = 0;
        foreach (CodeInstruction instruction in code)
        {
            // The object and value that stfld would consume are already on the stack and become
            // the static method's two arguments.
            if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, variant))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(ProfileCompatibilityFix), "SetCraftingMaterialVariant");
                count++;
            }
        }
        // Any count other than one throws, so a method with no store or with several is not
        // rewritten.
        if (count != 1)
            throw new InvalidOperationException("Expected one Epic Loot variant assignment, found " + count);
        return code;
    }

    public static void SetCraftingMaterialVariant(ItemDrop.ItemData item, int variant)
    {
        // Example: a shard stone with one variant and one icon that is assigned variant 3 is
        // stored as 0. Variant 0, or an item with two icons, passes through unchanged.
        if (fixShardVariant.Value && item != null && item.m_shared != null && item.m_shared.m_name != null && item.m_shared.m_name.Contains("$mod_epicloot_assets_shardstone") && item.m_shared.m_variants == 1 && item.m_shared.m_icons != null && item.m_shared.m_icons.Length == 1 && variant != 0)
        {
            variant = 0;
            NormalizedShardVariants++;
        }
        // A null item reaches this store and throws, as the replaced stfld would.
        item.m_variant = variant;
    }
}
