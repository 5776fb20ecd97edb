/*
 * Adds Harmony prefixes that enlarge the build menu's requirement-row array, skip loot entries
 * that lack an ItemDrop, and stop target Start on objects with no ZNetView. When either of two
 * add-ons is loaded at one exact version, it also rewrites one call inside each add-on's method to
 * use the lookups below. Install must run before Harmony applies those transpilers, because they
 * match against oldReveal and oldLocationName, which Install sets. The public counters and flags
 * only report what happened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

public static class UpdatedPackGuards
{
    /// <summary>
    /// Private dictionary of placed location instances, read by reflection in RevealTraders.
    /// </summary>
    private static readonly FieldInfo locations = AccessTools.Field(typeof(ZoneSystem), "m_locationInstances");
    private static ConfigEntry<bool> revealTraders;
    private static MethodInfo oldReveal;
    private static MethodInfo oldLocationName;
    public static int ExpandedRequirementRows { get; private set; }
    public static int SkippedMissingDrops { get; private set; }
    public static bool BetterMapInstalled { get; private set; }
    public static bool RunestoneInstalled { get; private set; }

    public static void Install(Harmony h)
    {
        // First priority means later prefixes on SetupPieceInfo already see the enlarged array.
        h.Patch(AccessTools.Method(typeof(Hud), "SetupPieceInfo"), prefix: new HarmonyMethod(typeof(UpdatedPackGuards), "EnsureRequirementRows") { priority = Priority.First });
        h.Patch(AccessTools.Method(typeof(DropTable), "AddItemToList"), prefix: new HarmonyMethod(typeof(UpdatedPackGuards), "ValidDrop"));
        h.Patch(AccessTools.Method(typeof(ArcheryTarget), "Start"), prefix: new HarmonyMethod(typeof(UpdatedPackGuards), "ValidTarget"));

        // Only this exact version is patched; any other version of the add-on is left untouched.
        if (Chainloader.PluginInfos.TryGetValue("xtav1m.BetterMap", out PluginInfo betterMap) && betterMap.Metadata.Version == new Version(1, 1, 0))
        {
            Assembly asm = betterMap.Instance.GetType().Assembly;
            // A static field, so it is read with a null instance; RevealTraders dereferences it
            // without a null check.
            revealTraders = (ConfigEntry<bool>)AccessTools.Field(betterMap.Instance.GetType(), "revealTraders").GetValue(null);
            oldReveal = AccessTools.Method(asm.GetType("BetterMap.Scripts.Pins.NamedPins", true), "RevealTraders");
            h.Patch(AccessTools.Method(asm.GetType("BetterMap.Scripts.Pins.NamedPinPatches", true), "ZoneSystem_GetLocationIcons_Postfix"),
                transpiler: new HarmonyMethod(typeof(UpdatedPackGuards), "ReplaceTraderLookup"));
        }
        if (Chainloader.PluginInfos.TryGetValue("sighsorry.UsefulRunestones", out PluginInfo runestones) && runestones.Metadata.Version == new Version(1, 0, 3))
        {
            Type runtime = runestones.Instance.GetType().Assembly.GetType("UsefulRunestones.UsefulRunestonesRuntime", true);
            oldLocationName = AccessTools.Method(runtime, "GetZoneLocationPrefabName");
            h.Patch(AccessTools.Method(runtime, "GetRunestoneGlobalPinConfiguredDefaultName", new Type[] { typeof(string) }),
                transpiler: new HarmonyMethod(typeof(UpdatedPackGuards), "ReplaceRunestoneLookup"));
        }
    }
    /// <summary>
    /// Swaps calls to oldLocationName for LocationName, which takes one ZoneLocation and returns a
    /// string. Call is used because the replacement is static. If there is not exactly one match,
    /// it throws before the flag is set, so the flag stays false.
    /// </summary>
    public static IEnumerable<CodeInstruction> ReplaceRunestoneLookup(IEnumerable<CodeInstruction> input)
    {
        var code = new List<CodeInstruction>(input);
        int n = 0;
        foreach (CodeInstruction ci in code)
            if (ci.Calls(oldLocationName)) { ci.opcode = OpCodes.Call; ci.operand = AccessTools.Method(typeof(UpdatedPackGuards), "LocationName"); n++; }
        if (n != 1) throw new InvalidOperationException("UsefulRunestones location lookup changed");
        RunestoneInstalled = true;
        return code;
    }
    /// <summary>
    /// A null location or a null prefab name both yield an empty string.
    /// </summary>
    public static string LocationName(ZoneSystem.ZoneLocation location) { return location == null ? "" : (location.m_prefabName ?? "").Trim(); }
    public static IEnumerable<CodeInstruction> ReplaceTraderLookup(IEnumerable<CodeInstruction> input)
    {
        var code = new List<CodeInstruction>(input);
        int n = 0;
        foreach (CodeInstruction ci in code)
            if (ci.Calls(oldReveal)) { ci.opcode = OpCodes.Call; ci.operand = AccessTools.Method(typeof(UpdatedPackGuards), "RevealTraders"); n++; }
        if (n != 1) throw new InvalidOperationException("BetterMap trader lookup changed");
        BetterMapInstalled = true;
        return code;
    }
    public static void RevealTraders(ZoneSystem zones, Dictionary<Vector3, string> icons)
    {
        // Does nothing off the server or when the add-on's setting is off.
        if (!revealTraders.Value || ZNet.instance == null || !ZNet.instance.IsServer() || zones == null) return;
        var live = locations.GetValue(zones) as IDictionary;
        if (live == null) return;
        foreach (DictionaryEntry e in live)
        {
            // The cast throws if the dictionary holds any other value type.
            var inst = (ZoneSystem.LocationInstance)e.Value;
            var loc = inst.m_location;
            if (loc == null) continue;
            string p = loc.m_prefabName;
            // The indexer overwrites any icon already at that position.
            if (p == "Vendor_BlackForest" || p == "Hildir_camp" || p == "BogWitch_Camp") icons[inst.m_position] = p;
        }
    }
    public static void EnsureRequirementRows(Piece piece, ref GameObject[] ___m_requirementItems)
    {
        var rows = ___m_requirementItems;
        if (piece == null || piece.m_resources == null || rows == null || rows.Length == 0) return;
        // One extra row for the crafting station. For example, 5 resources plus a station make 6
        // rows, so with 4 existing rows, indices 4 and 5 are created. More than 64 is ignored.
        int needed = piece.m_resources.Length + (piece.m_craftingStation != null ? 1 : 0);
        if (needed <= rows.Length || needed > 64) return;
        var first = rows[0].GetComponent<RectTransform>(); if (first == null) return;
        // Spacing is copied from the first two rows. If rows sit at x=0 and x=70, the step is
        // (70,0), so row 4 lands at x=280. With one row, or rows overlapping, it falls back to the
        // row width plus 4 horizontally.
        Vector2 step = rows.Length > 1 ? rows[1].GetComponent<RectTransform>().anchoredPosition - first.anchoredPosition : new Vector2(first.rect.width + 4f, 0f);
        if (step.sqrMagnitude < 1f) step = new Vector2(first.rect.width + 4f, 0f);
        var expanded = new GameObject[needed]; Array.Copy(rows, expanded, rows.Length);
        for (int i = rows.Length; i < needed; i++)
        {
            var row = UnityEngine.Object.Instantiate(rows[0], rows[0].transform.parent, false);
            row.name = "4P_Requirement_" + i;
            row.GetComponent<RectTransform>().anchoredPosition = first.anchoredPosition + step * i;
            row.SetActive(false);
            expanded[i] = row;
            ExpandedRequirementRows++;
        }
        // Writing through the ref replaces the Hud's field, so later calls find enough rows and
        // return early.
        ___m_requirementItems = expanded;
    }
    public static bool ValidDrop(DropTable.DropData data)
    {
        // Returning false skips AddItemToList for this entry only.
        if (data.m_item != null && data.m_item.GetComponent<ItemDrop>() != null) return true;
        // Only the first skip is logged; the counter keeps counting.
        if (SkippedMissingDrops++ == 0) BepInEx.Logging.Logger.CreateLogSource("4P Pack Guards").LogWarning("Skipped an unresolved/non-item drop entry; other valid container loot is retained.");
        return false;
    }
    /// <summary>
    /// Returning false skips Start when neither the target nor its parents have a ZNetView.
    /// </summary>
    public static bool ValidTarget(ArcheryTarget __instance) { return __instance != null && __instance.GetComponentInParent<ZNetView>() != null; }
}
