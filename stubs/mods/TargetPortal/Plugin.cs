// Stand-in for the TargetPortal mod 1.2.7: an unlinked portal opens the map, where the player picks the portal to go to.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TargetPortal
{
    [BepInPlugin("org.bepinex.plugins.targetportal", "TargetPortal", "1.2.7")]
    public class TargetPortalPlugin : BaseUnityPlugin
    {
        private static TargetPortalPlugin self;
        public static HashSet<ZDO> knownPortals = new HashSet<ZDO>();
        public static HashSet<int> vanillaPortalPrefabs = new HashSet<int> { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode(), "portal".GetStableHashCode() };
        public static ConfigEntry<bool> limitToVanillaPortals;

        private void Awake()
        {
            self = this;
            limitToVanillaPortals = Config.Bind("1 - General", "Limit to vanilla portals", false, "Only the game's own portals can be picked as destinations.");
            var harmony = new Harmony("org.bepinex.plugins.targetportal");
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(TargetPortalPlugin), nameof(StartFetching)));
            harmony.Patch(AccessTools.Method(typeof(TeleportWorld), "Teleport"), prefix: new HarmonyMethod(typeof(Map), "OpenMap"));
            harmony.Patch(AccessTools.Method(typeof(Minimap), "OnMapLeftClick"), prefix: new HarmonyMethod(typeof(Map), "MapClick"));
        }

        private static Coroutine fetching;

        /// <summary>One fetch loop a world: a scene that wakes again restarts it.</summary>
        private static void StartFetching()
        {
            if (fetching != null) self.StopCoroutine(fetching);
            fetching = self.StartCoroutine(FetchPortals());
        }

        /// <summary>Every 5 seconds while the world runs: the portals that can be picked, the pins renewed when they changed.</summary>
        private static IEnumerator FetchPortals()
        {
            while (ZDOMan.instance != null)
            {
                var portals = new HashSet<ZDO>(ZDOMan.instance.GetPortals().Values.SelectMany(zone => zone)
                    .Where(zdo => !limitToVanillaPortals.Value || vanillaPortalPrefabs.Contains(zdo.GetPrefab())));
                bool changed = !portals.SetEquals(knownPortals);
                knownPortals = portals;
                if (changed && Map.Teleporting) Map.AddPortalPins();
                yield return new WaitForSeconds(5f);
            }
        }
    }

    public static class Map
    {
        /// <summary>The map is open to pick a destination.</summary>
        public static bool Teleporting;
        private static readonly Dictionary<Minimap.PinData, ZDO> pins = new Dictionary<Minimap.PinData, ZDO>();

        /// <summary>A portal without a link opens the map instead of teleporting.</summary>
        private static bool OpenMap(TeleportWorld __instance)
        {
            if (ZDOMan.instance.GetZDO(__instance.GetComponent<ZNetView>().GetZDO().GetZDOID("target")) != null) return true;
            Teleporting = true;
            Minimap.instance.m_open = true;
            AddPortalPins();
            return false;
        }

        public static void AddPortalPins()
        {
            foreach (Minimap.PinData pin in pins.Keys) Minimap.instance.RemovePin(pin);
            pins.Clear();
            foreach (ZDO portal in TargetPortalPlugin.knownPortals)
                pins[Minimap.instance.AddPin(portal.GetPosition(), Minimap.PinType.Icon4, portal.GetString("tag"), false, false)] = portal;
        }

        private static bool MapClick()
        {
            if (!Teleporting) return true;
            HandlePortalClick();
            return false;
        }

        /// <summary>The player goes to the portal whose pin was clicked, in front of it.</summary>
        public static void HandlePortalClick()
        {
            Minimap.PinData pin = Minimap.instance.GetClosestPin(Minimap.instance.ScreenToWorldPoint(Input.mousePosition), 5f);
            ZDO target;
            if (pin == null || !pins.TryGetValue(pin, out target)) return;
            Teleporting = false;
            Minimap.instance.m_open = false;
            Player.m_localPlayer.TeleportTo(target.GetPosition() + target.GetRotation() * Vector3.forward, target.GetRotation(), true);
        }
    }
}
