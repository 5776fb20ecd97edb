/*
 * Hooks the backpack plugin's container type through reflection so explorer bags have their grid
 * reconciled to the default size on load, on open, on upgrade and after crafting, and can have
 * their content weight scaled by quality. Install binds the config first, then patches only when
 * the plugin is present at the exact version and the reflected members have the expected types;
 * otherwise Installed stays false. Load, Open, Upgraded and crafting all lead to Reconcile, which
 * refuses to shrink a bag and hands off to SafeResize. SafeResize plans every position first, then
 * writes the dimensions and positions and saves, rolling back if the save throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

public static class BackpackUpgradeRepair
{
    public static ConfigEntry<bool> Repair;
    public static ConfigEntry<int> ExtraReduction;
    static Type containerType;
    static FieldInfo inventoryField;
    static PropertyInfo itemProperty;
    static PropertyInfo valueProperty;
    static MethodInfo defaultSize;
    static MethodInfo save;
    static MethodInfo data;
    static MethodInfo getContainer;
    static readonly FieldInfo width = AccessTools.Field(typeof(Inventory), "m_width");
    static readonly FieldInfo height = AccessTools.Field(typeof(Inventory), "m_height");
    static readonly MethodInfo recalculate = AccessTools.Method(typeof(Inventory), "UpdateTotalWeight", Type.EmptyTypes);
    static ManualLogSource log;
    /// <summary>
    /// Set while SafeResize commits; Reconcile and SafeResize both return false while it is set, so
    /// hooks reached during the save do not start a nested resize.
    /// </summary>
    static bool busy;
    /// <summary>
    /// Realtime stamp before which Warn drops messages, limiting warnings to one per 30 seconds.
    /// </summary>
    static float nextWarning;
    public static bool Installed { get; private set; }
    public static int Repairs { get; private set; }

    public static void Install(BaseUnityPlugin plugin, Harmony harmony)
    {
        Repair = plugin.Config.Bind("Backpacks", "Repair Existing Backpack Capacity", true,
            "Backpacks 1.3.10 bp_explorer only: reconcile saved capacity on load/open/upgrade. Preserve all items, safely relocate out-of-bounds cells, and never automatically shrink a larger bag. All players need the bundle.");
        ExtraReduction = plugin.Config.Bind("Backpacks", "Extra Weight Reduction Per Upgrade", 0,
            new ConfigDescription("Additional percentage-point reduction of contents weight per upgrade, based on Backpack Weight. Quality 1 is unchanged; applies through quality 5. Contents retain at least 10% of normal weight unless the base setting is already lower. Set 10 with Backpack Weight 50 for 50/60/70/80/90 percent reduction. Does not reduce the bag's own weight.",
                new AcceptableValueRange<int>(0, 25)));

        // Without the plugin the config entries still exist, but nothing is patched and log stays
        // null, so Warn is silent.
        if (!Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.backpacks", out var info)) return;
        log = BepInEx.Logging.Logger.CreateLogSource("PELROVIO Backpack Repair");
        // Only this exact version is accepted; any other version logs a warning and patches
        // nothing.
        if (info.Metadata.Version != new Version(1, 3, 10)) { log.LogWarning("Backpack repair skipped: unaudited Backpacks version."); return; }

        try
        {
            var asm = info.Instance.GetType().Assembly;
            containerType = asm.GetType("Backpacks.ItemContainer", true);
            inventoryField = AccessTools.Field(containerType, "Inventory");
            itemProperty = AccessTools.Property(containerType, "Item");
            valueProperty = AccessTools.Property(containerType, "Value");
            defaultSize = AccessTools.Method(containerType, "GetDefaultContainerSize", Type.EmptyTypes);
            save = AccessTools.Method(containerType, "Save", Type.EmptyTypes);
            var extension = asm.GetType("ItemDataManager.ItemExtensions", true);
            data = AccessTools.Method(extension, "Data", new[] { typeof(ItemDrop.ItemData) });
            var itemInfo = asm.GetType("ItemDataManager.ItemInfo", true);
            // Single throws if there is no matching generic Get, or more than one; the catch turns
            // that into a skipped install.
            var generic = itemInfo.GetMethods().Single(m => m.Name == "Get" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
            getContainer = generic.MakeGenericMethod(containerType);
            // Signature checks run before any patch is applied, so a mismatch leaves the plugin
            // untouched.
            if (inventoryField.FieldType != typeof(Inventory) || itemProperty.PropertyType != typeof(ItemDrop.ItemData) ||
                width == null || height == null || defaultSize.ReturnType != typeof(Vector2i))
                throw new InvalidOperationException("Backpack API layout changed");

            harmony.Patch(AccessTools.Method(containerType, "WeightFactor", Type.EmptyTypes), postfix: new HarmonyMethod(typeof(BackpackUpgradeRepair), "Weight"));
            harmony.Patch(AccessTools.Method(containerType, "Load", Type.EmptyTypes), postfix: new HarmonyMethod(typeof(BackpackUpgradeRepair), "AfterLoad"));
            harmony.Patch(AccessTools.Method(containerType, "Open", Type.EmptyTypes), prefix: new HarmonyMethod(typeof(BackpackUpgradeRepair), "BeforeOpen"));
            harmony.Patch(AccessTools.Method(containerType, "Upgraded", Type.EmptyTypes), prefix: new HarmonyMethod(typeof(BackpackUpgradeRepair), "OnUpgrade"));
            harmony.Patch(AccessTools.Method(containerType, "Resize", new[] { typeof(Vector2i) }), prefix: new HarmonyMethod(typeof(BackpackUpgradeRepair), "ReplaceResize"));
            // Last priority makes this run after other postfixes on crafting, once any upgrade has
            // already been applied.
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) }),
                postfix: new HarmonyMethod(typeof(BackpackUpgradeRepair), "AfterCraft") { priority = Priority.Last });
            Installed = true;
            log.LogInfo("Backpacks 1.3.10 safe capacity reconciliation and opt-in per-quality weight reduction installed.");
        }
        catch (Exception e) { log.LogWarning("Backpack upgrade repair unavailable: " + e.Message); }
    }

    public static bool IsExplorer(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "bp_explorer";

    static bool Eligible(object container) =>
        container != null && container.GetType() == containerType && IsExplorer((ItemDrop.ItemData)itemProperty.GetValue(container, null));

    public static object Container(ItemDrop.ItemData item)
    {
        if (!IsExplorer(item) || getContainer == null) return null;
        // Gets the item's data store through the extension method, then the container-typed entry
        // from it; returns null for non-explorer items or before install.
        return getContainer.Invoke(data.Invoke(null, new object[] { item }), new object[] { "" });
    }

    public static Inventory Contents(object container) => (Inventory)inventoryField.GetValue(container);
    /// <summary>
    /// Quality is clamped to 1..5, so quality 1 subtracts nothing. With base .5, 10 extra points
    /// and quality 3: .5 - .1*2 = .3. With 25 points at quality 5 the raw value is -.5, so the
    /// floor of min(.5, .1) = .1 applies. A base of .05 floors at .05 and stays unchanged.
    /// </summary>
    public static float WeightForQuality(float baseFactor, int quality, int extraPoints) =>
        Mathf.Max(Mathf.Min(baseFactor, .1f), baseFactor - Mathf.Max(0, extraPoints) * .01f * (Mathf.Clamp(quality, 1, 5) - 1));
    public static void Weight(object __instance, ref float __result)
    {
        // Postfix adjusts whatever WeightFactor returned, and only for explorer bags.
        if (Eligible(__instance)) __result = WeightForQuality(__result, ((ItemDrop.ItemData)itemProperty.GetValue(__instance, null)).m_quality, ExtraReduction.Value);
    }
    public static void AfterLoad(object __instance) => Reconcile(__instance);
    public static void BeforeOpen(object __instance) => Reconcile(__instance);
    /// <summary>
    /// For eligible bags, returning false skips the plugin's own Upgraded body and replaces it with
    /// Reconcile; otherwise the original runs.
    /// </summary>
    public static bool OnUpgrade(object __instance)
    {
        if (!Repair.Value || !Eligible(__instance)) return true;
        Reconcile(__instance);
        return false;
    }
    /// <summary>
    /// The original Resize is skipped, and its bool result becomes SafeResize's outcome.
    /// </summary>
    public static bool ReplaceResize(object __instance, Vector2i dimensions, ref bool __result)
    {
        if (!Repair.Value || !Eligible(__instance)) return true;
        __result = SafeResize(__instance, dimensions);
        return false;
    }

    public static void AfterCraft(Player player)
    {
        if (!Repair.Value || player == null) return;
        var items = player.GetInventory().GetAllItems().ToArray();
        // ToArray copies the item list first. Each bag gets its own try, so one failing bag does
        // not stop the rest.
        for (int i = 0; i < items.Length; i++) if (IsExplorer(items[i])) try { Reconcile(Container(items[i])); } catch (Exception e) { Warn(e); }
        // Recomputes the player's total weight after bag contents may have changed.
        recalculate.Invoke(player.GetInventory(), null);
    }

    public static bool Reconcile(object container)
    {
        if (!Repair.Value || busy || !Eligible(container)) return false;
        try
        {
            var item = (ItemDrop.ItemData)itemProperty.GetValue(container, null);
            if (item.m_quality < 1) return false;
            var inv = Contents(container); var target = (Vector2i)defaultSize.Invoke(container, null);
            // The check compares cell counts. An 8x4 bag (32 cells) against a 6x4 target (24
            // cells) returns false and is left as is.
            if (inv.GetWidth() * inv.GetHeight() > target.x * target.y) return false; // never auto-shrink large bags
            return SafeResize(container, target);
        }
        catch (Exception e) { Warn(e); return false; }
    }

    public static bool PlanPositions(IList<ItemDrop.ItemData> items, int w, int h, out Vector2i[] positions)
    {
        positions = null;
        // Rejects widths outside 1..8, heights outside 1..128, more items than cells, null items,
        // and the same item listed twice.
        if (w < 1 || w > 8 || h < 1 || h > 128 || items.Count > w * h || items.Any(i => i == null) || items.Distinct().Count() != items.Count) return false;
        var plan = new Vector2i[items.Count];
        var occupied = new HashSet<int>();
        var moving = new List<int>();
        for (int i = 0; i < items.Count; i++)
        {
            var p = items[i].m_gridPos;
            // Cell index is x + y*w. The first item on an in-bounds cell keeps it; a later item on
            // the same cell, or any out-of-bounds item, is queued to move.
            if (p.x >= 0 && p.x < w && p.y >= 0 && p.y < h && occupied.Add(p.x + p.y * w)) plan[i] = p;
            else moving.Add(i);
        }
        int free = 0;
        foreach (var i in moving)
        {
            while (free < w * h && occupied.Contains(free)) free++;
            if (free >= w * h) return false;
            plan[i] = new Vector2i(free % w, free / w);
            occupied.Add(free++);
        }
        positions = plan;
        return true;
    }

    public static bool SafeResize(object container, Vector2i target)
    {
        if (busy || !Eligible(container)) return false;
        var inv = Contents(container);
        var all = inv.GetAllItems();
        if (!PlanPositions(all, target.x, target.y, out var plan)) return false;
        int oldW = inv.GetWidth(), oldH = inv.GetHeight();
        var oldPos = all.Select(i => i.m_gridPos).ToArray();
        // When the size and every position already match, the method returns true without saving.
        if (oldW == target.x && oldH == target.y && !oldPos.Where((p, i) => p != plan[i]).Any()) return true;
        // The saved value string is captured so a failed Save can be undone completely.
        var oldItemValue = (string)valueProperty.GetValue(container, null);
        busy = true;
        try
        {
            // Preparation is entirely local and is committed only after every position is validated.
            width.SetValue(inv, target.x); height.SetValue(inv, target.y);
            for (int i = 0; i < all.Count; i++) all[i].m_gridPos = plan[i];
            save.Invoke(container, null); Repairs++;
        }
        catch (Exception e)
        {
            // Rollback restores the dimensions, every original position and the saved value.
            width.SetValue(inv, oldW); height.SetValue(inv, oldH);
            for (int i = 0; i < all.Count; i++) all[i].m_gridPos = oldPos[i];
            valueProperty.SetValue(container, oldItemValue, null);
            Warn(e);
            return false;
        }
        finally { busy = false; }
        // Runs after busy is cleared. Errors here are only warned about, and the result stays true
        // because the save already succeeded.
        try
        {
            recalculate.Invoke(inv, null);
            if (inv.m_onChanged != null) inv.m_onChanged();
        }
        catch (Exception e) { Warn(e); }
        return true;
    }

    static void Warn(Exception e)
    {
        // Base-exception message, at most once every 30 seconds.
        if (log == null || Time.realtimeSinceStartup < nextWarning) return;
        nextWarning = Time.realtimeSinceStartup + 30;
        log.LogWarning("Backpack reconciliation deferred: " + e.GetBaseException().Message);
    }
}
