/*
 * When enabled and the portal add-on is at the exact checked version, a prefix replaces its
 * FetchPortals coroutine with Fetch. Fetch calls Refresh every half second of real time while the
 * network and ZDO managers exist. Refresh collects portal ZDOs, optionally only vanilla prefabs,
 * and lets the tracker decide on the server which to force-send. It then swaps in the add-on's
 * known-portal set and rebuilds map pins when anything changed. Install caches every reflection
 * target in static fields before patching.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

// Replaces TargetPortal 1.2.7's portal fetch loop with a 0.5-second refresh.
// The server force-sends new/edited portals through native ZDO delivery.
public static class PortalRealtimeSync
{
    public static ConfigEntry<bool> Enabled;
    public static bool Installed { get; private set; }
    public static long Announcements { get; private set; }
    public static long Polls { get; private set; }
    private static ManualLogSource log;
    private static FieldInfo knownField;
    private static FieldInfo vanillaField;
    private static FieldInfo teleportingField;
    private static ConfigEntryBase vanillaOnly;
    private static Action addPins;
    public static void Install(BaseUnityPlugin plugin, Harmony harmony)
    {
        Enabled = plugin.Config.Bind("Portals", "Enable Realtime TargetPortal Sync", true,
            "TargetPortal 1.2.7: independently announce new/edited portals and refresh the open destination map every half second. Uses native ZDO delivery and keeps TargetPortal access rules. Restart required.");
        PluginInfo info;
        if (!Enabled.Value || !Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.targetportal", out info)) return;
        log = BepInEx.Logging.Logger.CreateLogSource("4P Portal Sync");
        if (info.Metadata.Version != new Version(1, 2, 7))
        { log.LogWarning("Realtime portal repair skipped: TargetPortal version has not been audited."); return; }
        try
        {
            Type targetPortal = info.Instance.GetType();
            Type map = targetPortal.Assembly.GetType("TargetPortal.Map", true);
            knownField = AccessTools.Field(targetPortal, "knownPortals");
            vanillaField = AccessTools.Field(targetPortal, "vanillaPortalPrefabs");
            vanillaOnly = (ConfigEntryBase)AccessTools.Field(targetPortal, "limitToVanillaPortals").GetValue(null);
            teleportingField = AccessTools.Field(map, "Teleporting");
            addPins = (Action)Delegate.CreateDelegate(typeof(Action), AccessTools.Method(map, "AddPortalPins", Type.EmptyTypes));
            // Any layout mismatch or failed lookup throws into the catch, so no patch is applied.
            if (knownField.FieldType != typeof(HashSet<ZDO>) || vanillaField == null || teleportingField.FieldType != typeof(bool)) throw new InvalidOperationException("TargetPortal layout changed");
            MethodInfo fetch = AccessTools.Method(targetPortal, "FetchPortals", Type.EmptyTypes);
            if (fetch == null || fetch.ReturnType != typeof(IEnumerator)) throw new MissingMethodException("FetchPortals");
            harmony.Patch(fetch, prefix: new HarmonyMethod(typeof(PortalRealtimeSync), "ReplaceFetch"));
            Installed = true;
            log.LogInfo("TargetPortal 1.2.7 realtime discovery repair installed (native delivery, 0.5-second refresh).");
        }
        catch (Exception ex) { log.LogWarning("Realtime portal repair not installed: " + ex.Message); }
    }
    /// <summary>
    /// Returning false skips the original, so the add-on's own loop never starts and its caller
    /// receives Fetch instead.
    /// </summary>
    public static bool ReplaceFetch(ref IEnumerator __result) { __result = Fetch(); return false; }
    public static void Refresh(PortalAnnouncementTracker tracker)
    {
        List<ZDO> all = new List<ZDO>();
        // Reading BoxedValue through Convert works without knowing the entry's generic type; a
        // nonzero value restricts portals to prefab hashes in the vanilla set.
        bool filter = Convert.ToInt32(vanillaOnly.BoxedValue) != 0;
        HashSet<int> vanilla = (HashSet<int>)vanillaField.GetValue(null);
        foreach (List<ZDO> zone in ZDOMan.instance.GetPortals().Values)
            foreach (ZDO z in zone)
                if (z != null && (!filter || vanilla.Contains(z.GetPrefab()))) all.Add(z);
        bool server = ZNet.instance.IsServer();
        // Only the server passes Announce, so clients track changes but never force-send.
        bool changed = tracker.Update(all, server ? Announce : null);
        HashSet<ZDO> old = (HashSet<ZDO>)knownField.GetValue(null);
        HashSet<ZDO> now = new HashSet<ZDO>(all);
        // A difference in set membership also counts as a change even when the tracker reported
        // none, so removed portals still lead to a pin rebuild.
        if (!old.SetEquals(now)) changed = true;
        knownField.SetValue(null, now);
        Polls++;
        // Pins are rebuilt only when something changed, a local player and minimap exist, and the
        // add-on's Teleporting flag is true.
        if (changed && Player.m_localPlayer != null && Minimap.instance != null && (bool)teleportingField.GetValue(null)) addPins();
    }
    private static void Announce(ZDOID id) { ZDOMan.instance.ForceSendZDO(id); Announcements++; }
    private static IEnumerator Fetch()
    {
        PortalAnnouncementTracker tracker = new PortalAnnouncementTracker();
        // A single wait object is reused for every iteration.
        WaitForSecondsRealtime wait = new WaitForSecondsRealtime(0.5f);
        float nextWarning = 0f;
        // The coroutine ends once either manager is gone.
        while (ZNet.instance != null && ZDOMan.instance != null)
        {
            // A failing refresh never stops the loop. Warnings are limited to one per 30 seconds,
            // and the first is immediate because nextWarning starts at 0.
            try { Refresh(tracker); } catch (Exception ex)
            {
                if (Time.realtimeSinceStartup >= nextWarning)
                { nextWarning = Time.realtimeSinceStartup + 30f; log.LogWarning("Portal refresh deferred: " + ex.Message); }
            }
            yield return wait;
        }
    }
}
