/*
 * Bridges the portal-map plugin and the companion-creature plugin. When the local player enters a
 * portal trigger, or picks a destination while map teleporting within 10 m of the recorded source
 * portal, the companion plugin's portal-entry observation is refreshed so creatures follow. For
 * allied Dragon_ prefabs on portal travel, a failed placement search is rerun with alternateSearch
 * set; during that rerun, candidates are spread around the player, the floor height is raised and
 * a local water check replaces the policy check. Install patches nothing unless both plugins are
 * at the listed versions and the reflected fields have the expected types.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

public static class DragonPortalBridge
{
    private static ConfigEntry<bool> enabled, fullCircle;
    private static FieldInfo source, teleporting;
    private static MethodInfo placementMethod;
    private static PropertyInfo prefabProperty, enemyProperty;
    /// <summary>
    /// Marks the nested placement retry. AllDirections, LiftRetry and CheckLocalWater act only
    /// while it is set, and RetryPlacement returns early on it so the retry's own postfix does not
    /// recurse.
    /// </summary>
    [ThreadStatic] private static bool alternateSearch;
    private static Action<TeleportWorld, Player> observe;
    public static bool Installed { get; private set; }
    public static int RefreshedSelections { get; private set; }
    public static int FullCircleArrivals { get; private set; }

    public static void Install(BaseUnityPlugin plugin, Harmony harmony)
    {
        enabled = plugin.Config.Bind("Portals", "Keep Companion Portal Context", true,
            "TargetPortal 1.2.7 with TeleportCreatures 0.3.7 or 0.4.0: refresh source-portal observation when selecting a destination, including selections after 30 seconds. Requires a real source portal within 10m. Creature policy, ownership, safe placement and native transfer remain unchanged.");
        fullCircle = plugin.Config.Bind("Portals", "Search Behind Portal For Dragons", true,
            "If forward-only placement fails for an allied Dragon_ prefab during portal travel, retry all directions using the same terrain, water, clearance, spacing and server radius checks. Never force placement inside obstacles.");

        if (!enabled.Value ||
            !Chainloader.PluginInfos.TryGetValue("odinplus.TeleportCreatures", out var teleportCreatures) ||
            !Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.targetportal", out var targetPortal)) return;
        if ((teleportCreatures.Metadata.Version != new Version(0, 3, 7) && teleportCreatures.Metadata.Version != new Version(0, 4, 0)) ||
            targetPortal.Metadata.Version != new Version(1, 2, 7)) return;
        try
        {
            var state = teleportCreatures.Instance.GetType().Assembly.GetType("TeleportCreatures.PortalTransitionState", true);
            var map = targetPortal.Instance.GetType().Assembly.GetType("TargetPortal.Map", true);
            source = AccessTools.Field(state, "_sourcePortal");
            teleporting = AccessTools.Field(map, "Teleporting");
            // Binds a delegate over the static observer; CreateDelegate throws on a signature
            // mismatch, and the catch below then skips the bridge.
            observe = (Action<TeleportWorld, Player>)Delegate.CreateDelegate(
                typeof(Action<TeleportWorld, Player>),
                AccessTools.Method(state, "ObservePortalEntry"));
            if (source.FieldType != typeof(TeleportWorld) || teleporting.FieldType != typeof(bool))
                throw new InvalidOperationException("Portal bridge layout changed");
            harmony.Patch(AccessTools.Method(map, "HandlePortalClick"),
                new HarmonyMethod(typeof(DragonPortalBridge), nameof(RefreshSelection)) { priority = Priority.VeryHigh });
            harmony.Patch(AccessTools.Method(typeof(TeleportWorldTrigger), "OnTriggerEnter"),
                new HarmonyMethod(typeof(DragonPortalBridge), nameof(ObserveTrigger)) { priority = Priority.VeryHigh });

            var transport = teleportCreatures.Instance.GetType().Assembly.GetType("TeleportCreatures.AllyTransport", true);
            placementMethod = AccessTools.Method(transport, "TryFindSafePlacement");
            // The candidate type is read from the placement method's second parameter, which
            // supplies the prefab name and enemy flag.
            var candidate = placementMethod.GetParameters()[1].ParameterType;
            prefabProperty = AccessTools.Property(candidate, "PrefabName");
            enemyProperty = AccessTools.Property(candidate, "IsEnemy");
            harmony.Patch(placementMethod, postfix: new HarmonyMethod(typeof(DragonPortalBridge), nameof(RetryPlacement)));
            harmony.Patch(AccessTools.Method(transport, "CreateCandidate"), postfix: new HarmonyMethod(typeof(DragonPortalBridge), nameof(AllDirections)));
            // The lift and local-water patches are applied only for 0.4.0.
            if (teleportCreatures.Metadata.Version == new Version(0, 4, 0))
            {
                var shape = transport.Assembly.GetType("TeleportCreatures.CreatureClearanceShape", true);
                harmony.Patch(AccessTools.Method(shape, "RootYForFloor"), postfix: new HarmonyMethod(typeof(DragonPortalBridge), nameof(LiftRetry)));
                harmony.Patch(AccessTools.Method(transport, "MatchesWaterPolicy"), prefix: new HarmonyMethod(typeof(DragonPortalBridge), nameof(CheckLocalWater)));
            }
            Installed = true;
            BepInEx.Logging.Logger.CreateLogSource("PELROVIO Dragon Portal").LogInfo("TargetPortal companion selection context bridge installed.");
        }
        catch (Exception e) { BepInEx.Logging.Logger.CreateLogSource("PELROVIO Dragon Portal").LogWarning("Companion portal bridge skipped: " + e.Message); }
    }

    public static void RetryPlacement(Player player, object creature, object config, object transitionKind,
        System.Collections.Generic.IReadOnlyCollection<Vector3> reservedPlacements, int animalIndex, object metrics,
        ref bool __result, ref Vector3 placement, ref string failureReason)
    {
        // Exits when placement already succeeded, when a retry is in progress, when the option is
        // off, or when the transition is not a portal.
        if (__result || alternateSearch || !fullCircle.Value || Convert.ToString(transitionKind) != "Portal") return;
        string name = (string)prefabProperty.GetValue(creature, null);
        // Enemies are excluded, and the name prefix is matched ordinally.
        if ((bool)enemyProperty.GetValue(creature, null) || name == null || !name.StartsWith("Dragon_", StringComparison.Ordinal)) return;
        alternateSearch = true;
        try
        {
            // Reflection writes ref and out results back into the array, so slots 7 and 8 hold the
            // placement and failure reason afterwards.
            var parameters = new object[] { player, creature, config, transitionKind, reservedPlacements, animalIndex, metrics, placement, failureReason };
            bool found = (bool)placementMethod.Invoke(null, parameters);
            // The failure reason is updated even when the retry fails; the placement is only
            // overwritten on success.
            failureReason = (string)parameters[8];
            if (found)
            {
                placement = (Vector3)parameters[7];
                __result = true;
                FullCircleArrivals++;
            }
        }
        finally { alternateSearch = false; }
    }
    /// <summary>
    /// Raises the computed floor height by 0.65 during the retry only.
    /// </summary>
    public static void LiftRetry(ref float __result) { if (alternateSearch) __result += 0.65f; }
    public static bool CheckLocalWater(Vector3 groundPosition, object policy, ref bool __result)
    {
        if (!alternateSearch) return true;
        string mode = policy.ToString();
        // Other policy modes fall through to the original check.
        if (mode != "Avoid" && mode != "Require") return true;
        float level = Floating.GetLiquidLevel(groundPosition, 1f, global::LiquidType.Water);
        // A spot counts as watery when the water level is more than 0.25 above the ground. Require
        // needs water and Avoid needs none.
        bool watery = level > groundPosition.y + 0.25f;
        __result = mode == "Require" ? watery : !watery;
        return false;
    }
    public static void AllDirections(Vector3 playerPosition, Quaternion rotation, int attempt, ref Vector3 __result)
    {
        if (!alternateSearch) return;
        float distance = (__result - playerPosition).magnitude;
        // Keeps the original candidate's distance but turns it to one of seven evenly spaced
        // headings relative to rotation: attempt 0 faces forward, attempt 3 is about 154 degrees,
        // and attempt 7 wraps back to forward.
        __result = playerPosition + rotation * (Quaternion.Euler(0f, attempt % 7 * 360f / 7f, 0f) * Vector3.forward * distance);
    }

    public static void ObserveTrigger(TeleportWorldTrigger __instance, Collider colliderIn, TeleportWorld ___m_teleportWorld)
    {
        if (!enabled.Value || __instance == null || colliderIn == null) return;
        var player = colliderIn.GetComponent<Player>();
        // Only the local player's entry is observed.
        if (player != null && player == Player.m_localPlayer && ___m_teleportWorld != null)
            observe(___m_teleportWorld, player);
    }

    public static void RefreshSelection()
    {
        // Acts only while the map's teleport selection is active.
        if (!enabled.Value || !(bool)teleporting.GetValue(null)) return;
        var player = Player.m_localPlayer;
        var portal = source.GetValue(null) as TeleportWorld;
        // Requires a live player who is not already teleporting and is within 10 m of the source
        // portal.
        if (player == null || portal == null || player.IsTeleporting() || player.IsDead() ||
            Vector3.Distance(player.transform.position, portal.transform.position) > 10f) return;
        observe(portal, player);
        RefreshedSelections++;
    }
}
