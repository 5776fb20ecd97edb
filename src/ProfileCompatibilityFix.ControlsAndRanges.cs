/*
 * Binds settings that hold two hotkeys of the automatic-fuel plugin at fixed keys and tie the area
 * quick-stack and container ranges of two other plugins to the workbench's reach. Entries from
 * those plugins are looked up only at their pinned versions, so an absent plugin or another
 * version leaves the matching static null, and later code skips it. A range of 36 times the
 * multiplier (72 at the default of 2) is written at once. A late postfix on ZNetScene.Awake later
 * recomputes it from the workbench prefab and its extensions. A prefix on a collection-chest
 * plugin's Collect keeps it away from chests that are in use or leased.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class ProfileCompatibilityFix : BaseUnityPlugin
{
    static ConfigEntry<bool> restoreFuelKeys;
    static ConfigEntry<bool> matchWorkbenchRange;
    static ConfigEntry<float> workbenchMultiplier;
    static ConfigEntry<float> stackRange;
    static ConfigEntry<float> craftRange;
    static ConfigEntry<KeyCode> fuelStationKey;
    static ConfigEntry<KeyCode> fuelGlobalKey;
    /// <summary>
    /// Backing field of the get-only MaxValue property, written to raise a range limit. It is null
    /// if no field by that name exists, and SetProfileRange logs and skips the entry in that case.
    /// </summary>
    static readonly FieldInfo acceptableMax = AccessTools.Field(typeof(AcceptableValueRange<float>), "<MaxValue>k__BackingField");

    private void InstallProfileControlsAndRanges()
    {
        restoreFuelKeys = Config.Bind("Controls", "Restore Automatic Fuel Hotkeys", true, "Keep audited AutomaticFuel 1.5.9/1.6.1 station toggle F9 and global toggle F10 on startup and config reload. Disable this guard before intentionally changing these two keys.");
        matchWorkbenchRange = Config.Bind("Containers", "Match Maximum Workbench Range", true, "Set InventorySlots area quick-stack and AzuCraftyBoxes container range to the registered workbench maximum build radius multiplied by Workbench Range Multiplier. Counts unique workbench extensions. Requires same bundle on all peers.");
        workbenchMultiplier = Config.Bind("Containers", "Workbench Range Multiplier", 2f, new ConfigDescription("Multiplier of the maximum registered workbench radius.", new AcceptableValueRange<float>(1f, 3f)));
        PluginInfo automaticFuel;
        if (Chainloader.PluginInfos.TryGetValue("TastyChickenLegs.AutomaticFuel", out automaticFuel) &&
            (automaticFuel.Metadata.Version == new Version(1, 5, 9) || automaticFuel.Metadata.Version == new Version(1, 6, 1)))
        {
            // The as cast gives null when an entry is missing or of another type, and
            // RestoreFuelControls skips a null key.
            fuelStationKey = automaticFuel.Instance.Config[new ConfigDefinition("Base Settings", "StationToggleKey")] as ConfigEntry<KeyCode>;
            fuelGlobalKey = automaticFuel.Instance.Config[new ConfigDefinition("Base Settings", "Mod ToggleKey")] as ConfigEntry<KeyCode>;
            RestoreFuelControls();
            // Reapplied after every reload of the fuel plugin's config, so an edited file cannot
            // move the two keys while the guard is on.
            harmony.Patch(AccessTools.Method(automaticFuel.Instance.GetType(), "ReadConfigValues"), postfix: new HarmonyMethod(typeof(ProfileCompatibilityFix), "RestoreFuelControls"));
        }
        PluginInfo inventorySlots;
        if (Chainloader.PluginInfos.TryGetValue("sighsorry.InventorySlots", out inventorySlots) && (inventorySlots.Metadata.Version == new Version(1, 6, 23) || inventorySlots.Metadata.Version == new Version(1, 6, 25)))
            stackRange = inventorySlots.Instance.Config[new ConfigDefinition("1 - General", "Area Quick Stack Range")] as ConfigEntry<float>;
        PluginInfo crafty;
        if (Chainloader.PluginInfos.TryGetValue("Azumatt.AzuCraftyBoxes", out crafty) && crafty.Metadata.Version == new Version(1, 8, 28))
            craftRange = crafty.Instance.Config[new ConfigDefinition("2 - CraftyBoxes", "Container Range")] as ConfigEntry<float>;
        PluginInfo collectionChest;
        if (Chainloader.PluginInfos.TryGetValue("com.ljindustries.valheim.collectionchest", out collectionChest) && collectionChest.Metadata.Version == new Version(1, 0, 0))
        {
            Type collector = collectionChest.Instance.GetType().Assembly.GetType("CollectionChest.Collector");
            harmony.Patch(AccessTools.Method(collector, "Collect"), prefix: new HarmonyMethod(typeof(ProfileCompatibilityFix), "AllowChestCollection"));
        }
        SetProfileRange(36f * workbenchMultiplier.Value);
        // Priority.Last orders this after other Awake postfixes, so workbench extensions
        // registered there are counted.
        harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(ProfileCompatibilityFix), "ApplyWorkbenchRanges") { priority = Priority.Last });
    }

    /// <summary>
    /// Returning false skips Collect. The chest is skipped when its view is invalid or not owned
    /// here, when it is in use, or when it holds a lease token whose expiry is still in the future.
    /// A zero token, or an expiry at or before now, allows collection. now is the network time in
    /// ticks, falling back to UTC wall time before ZNet exists.
    /// </summary>
    public static bool AllowChestCollection(UnityEngine.Component __instance)
    {
        if (__instance == null)
            return false;
        Container container = __instance.GetComponent<Container>();
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (container == null || view == null || !view.IsValid() || !view.IsOwner() || container.IsInUse())
            return false;
        ZDO data = view.GetZDO();
        long now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;
        return data.GetLong("InventorySlots_AreaLeaseTokenV1", 0L) == 0L || !(data.GetLong("InventorySlots_AreaLeaseExpiryV1", 0L) > now);
    }

    public static void RestoreFuelControls()
    {
        if (!restoreFuelKeys.Value)
            return;
        if (fuelStationKey != null && fuelStationKey.Value != KeyCode.F9)
            fuelStationKey.Value = KeyCode.F9;
        if (fuelGlobalKey != null && fuelGlobalKey.Value != KeyCode.F10)
            fuelGlobalKey.Value = KeyCode.F10;
    }

    /// <summary>
    /// For each linked entry, a range limit below radius is raised to the larger of 200 and radius
    /// before the value is written. For example, a limit of 50 with a radius of 72 becomes 200, and
    /// a radius of 250 becomes 250. A limit already at or above radius is left alone. Does nothing
    /// while the matching setting is off.
    /// </summary>
    static void SetProfileRange(float radius)
    {
        if (!matchWorkbenchRange.Value)
            return;
        foreach (ConfigEntry<float> entry in new[] { stackRange, craftRange })
        {
            if (entry == null)
                continue;
            var limit = entry.Description.AcceptableValues as AcceptableValueRange<float>;
            if (limit != null && limit.MaxValue < radius)
            {
                if (acceptableMax == null)
                {
                    self.Logger.LogWarning("Range extension unavailable for " + entry.Definition);
                    continue;
                }
                acceptableMax.SetValue(limit, Math.Max(200f, radius));
            }
            if (entry.Value != radius)
                entry.Value = radius;
        }
    }

    /// <summary>
    /// range = (base build radius + distinct extension kinds × extra range per level) × multiplier.
    /// For example, base 20 with 5 kinds at 4 each and a multiplier of 2 gives (20 + 20) × 2 = 80.
    /// Extensions are tied to the workbench by station m_name and counted once per Piece name, so
    /// prefabs that share a piece name add nothing extra.
    /// </summary>
    public static void ApplyWorkbenchRanges(ZNetScene __instance)
    {
        if (!matchWorkbenchRange.Value || __instance == null)
            return;
        GameObject workbenchObject = __instance.GetPrefab("piece_workbench");
        CraftingStation workbench = workbenchObject == null ? null : workbenchObject.GetComponent<CraftingStation>();
        if (workbench == null)
            return;
        var extensions = new HashSet<string>(StringComparer.Ordinal);
        foreach (GameObject prefab in __instance.m_prefabs)
        {
            if (prefab == null)
                continue;
            StationExtension extension = prefab.GetComponent<StationExtension>();
            Piece piece = prefab.GetComponent<Piece>();
            if (extension == null || piece == null || extension.m_craftingStation == null || extension.m_craftingStation.m_name != workbench.m_name)
                continue;
            extensions.Add(piece.m_name);
        }
        float range = (workbench.m_rangeBuild + extensions.Count * workbench.m_extraRangePerLevel) * workbenchMultiplier.Value;
        SetProfileRange(range);
        self.Logger.LogInfo("Area stack/craft radius=" + range + "m; base=" + workbench.m_rangeBuild + ", extension kinds=" + extensions.Count + ", per level=" + workbench.m_extraRangePerLevel);
    }
}
