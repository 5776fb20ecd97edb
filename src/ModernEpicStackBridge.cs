/*
 * Installs only when both add-ons are loaded at the exact versions checked below. It resolves, by
 * reflection, four static one-item bool classifiers and a static two-item stack check from the
 * loot add-on. It also resolves the matching delegate fields on the slots add-on's private nested
 * material type. A Harmony prefix on that type's Assembly constructor then writes the cached
 * delegates into each new instance, after which the slots add-on's static stacking initializer is
 * invoked. All delegates live in static fields, so Initialize and MergeIdentical depend on Install
 * having succeeded first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

// EpicLoot 0.15.4/0.15.5 with InventorySlots 1.6.25: supply InventorySlots' EpicLoot
// material provider with EpicLoot's classifiers. Matching items can stack; unequal
// custom data keeps items separate.
public static class ModernEpicStackBridge
{
    /// <summary>
    /// Entry i here pairs with entry i of methods; the setup loop relies on both arrays holding
    /// four names in matching order.
    /// </summary>
    private static readonly string[] fields = new[] { "_shard", "_rune", "_magic", "_material" };
    private static readonly string[] methods = new[]
    { "IsShardStone", "IsRunestone", "IsMagicItem", "IsMagicCraftingMaterial" };
    private static Func<ItemDrop.ItemData, bool>[] classifiers;
    private static Func<ItemDrop.ItemData, ItemDrop.ItemData, bool> canStack;
    private static FieldInfo[] targets;
    private static FieldInfo mergeTarget;

    public static void Install(Harmony h, ManualLogSource logger)
    {
        PluginInfo loot, slots;
        // A missing plugin or any version other than the exact ones listed returns silently,
        // leaving every static field null.
        if (!Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot", out loot) ||
            !Chainloader.PluginInfos.TryGetValue("sighsorry.InventorySlots", out slots) ||
            slots.Metadata.Version != new Version(1, 6, 25) ||
            (loot.Metadata.Version != new Version(0, 15, 4) &&
             loot.Metadata.Version != new Version(0, 15, 5))) return;

        try
        {
            Type material = slots.Instance.GetType()
                .GetNestedType("EpicLootStackingApi", BindingFlags.NonPublic);
            if (material == null) throw new MissingMemberException("EpicLootStackingApi");
            Type api = loot.Instance.GetType().Assembly.GetType("EpicLoot.API", true);

            classifiers = new Func<ItemDrop.ItemData, bool>[4];
            targets = new FieldInfo[4];
            for (int i = 0; i < 4; i++)
            {
                MethodInfo m = AccessTools.Method(api, methods[i], new[] { typeof(ItemDrop.ItemData) });
                targets[i] = AccessTools.Field(material, fields[i]);
                // Each method must be static, take one item and return bool, and each field must
                // be exactly Func<ItemData, bool>; the first mismatch throws into the catch, so
                // nothing is patched.
                if (m == null || m.ReturnType != typeof(bool) || !m.IsStatic ||
                    targets[i] == null || targets[i].FieldType != typeof(Func<ItemDrop.ItemData, bool>))
                    throw new MissingMemberException(methods[i]);
                classifiers[i] = (Func<ItemDrop.ItemData, bool>)
                    Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), m);
            }

            Type magic = loot.Instance.GetType().Assembly.GetType("EpicLoot.MagicItemData", true);
            canStack = (Func<ItemDrop.ItemData, ItemDrop.ItemData, bool>)
                Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, ItemDrop.ItemData, bool>),
                    AccessTools.Method(magic, "StacksWith", new[] { typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) }));

            mergeTarget = AccessTools.Field(material, "_merge");
            if (mergeTarget == null || mergeTarget.FieldType !=
                typeof(Func<ItemDrop.ItemData, ItemDrop.ItemData, Dictionary<string, string>>))
                throw new MissingMemberException("_merge");

            // The prefix is applied before the initializer call below, so any construction that
            // call triggers already goes through Initialize.
            h.Patch(AccessTools.Constructor(material, new[] { typeof(Assembly) }, false),
                prefix: new HarmonyMethod(typeof(ModernEpicStackBridge), "Initialize"));
            AccessTools.Method(slots.Instance.GetType(), "InitializeEpicLootStacking",
                Type.EmptyTypes).Invoke(null, null);
            logger.LogInfo("Recovered InventorySlots EpicLoot material stacking; unequal custom metadata remains protected.");
        }
        catch (Exception ex) { logger.LogWarning("Modern EpicLoot stacking bridge not applied: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// Returning false skips the original constructor body, so the four classifier fields and
    /// _merge hold only the delegates written here.
    /// </summary>
    public static bool Initialize(object __instance)
    {
        for (int i = 0; i < 4; i++) targets[i].SetValue(__instance, classifiers[i]);
        mergeTarget.SetValue(__instance, new Func<ItemDrop.ItemData, ItemDrop.ItemData, Dictionary<string, string>>(MergeIdentical));
        return false;
    }

    /// <summary>
    /// Returns an empty dictionary only when the stack check accepts the pair and both custom data
    /// maps hold the same keys with ordinally equal values; null and empty maps count as equal.
    /// Every rejection returns null. Example: {a:1} with {a:1} gives an empty dictionary, while
    /// {a:1} with {a:2} or with no map gives null.
    /// </summary>
    public static Dictionary<string, string> MergeIdentical(ItemDrop.ItemData source, ItemDrop.ItemData target)
    {
        if (source == null || target == null || !canStack(source, target)) return null;
        Dictionary<string, string> a = source.m_customData, b = target.m_customData;
        int ac = a == null ? 0 : a.Count, bc = b == null ? 0 : b.Count;
        // Checking counts first lets the loop test one direction only: if every key of a is found
        // in b and both have the same count, the key sets are identical.
        if (ac != bc) return null;
        if (a != null) foreach (KeyValuePair<string, string> e in a)
        {
            string other;
            if (b == null || !b.TryGetValue(e.Key, out other) ||
                !string.Equals(other, e.Value, StringComparison.Ordinal)) return null;
        }
        return new Dictionary<string, string>();
    }
}
