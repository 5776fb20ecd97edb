// Stand-in for the AutomaticFuel mod 1.6.1: stations take fuel from the containers near them; its container list, search and hotkeys.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AutomaticFuel
{
    [BepInPlugin("TastyChickenLegs.AutomaticFuel", "AutomaticFuel", "1.6.1")]
    public class AutomaticFuelPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Base Settings", "StationToggleKey", KeyCode.F9, "Turns automatic fuel on or off for the station looked at.");
            Config.Bind("Base Settings", "Mod ToggleKey", KeyCode.F10, "Turns automatic fuel on or off everywhere.");
            new Harmony("TastyChickenLegs.AutomaticFuel").Patch(AccessTools.Method(typeof(Container), "Awake"), postfix: new HarmonyMethod(typeof(Patches.Configs), nameof(Patches.Configs.AddContainer)));
        }

        /// <summary>Reads the settings again from the config file.</summary>
        public void ReadConfigValues() { Config.Reload(); }
    }

    public static class TastyUtils
    {
        /// <summary>The containers within range (any range when 0) on a piece that the local player may open, each with its contents read again.</summary>
        public static List<Container> GetNearbyContainers(Vector3 center, float range)
        {
            var found = new List<Container>();
            if (Player.m_localPlayer == null) return found;
            long player = Player.m_localPlayer.GetPlayerID();
            foreach (Container container in Patches.Configs.ContainerList.Where(c => c != null && (range <= 0f || Vector3.Distance(center, c.transform.position) < range)))
            {
                if (container.GetComponentInParent<Piece>() == null || container.GetInventory() == null || !container.CheckAccess(player) || !PrivateArea.CheckAccess(container.transform.position, 0f, false, false)) continue;
                container.Load();
                found.Add(container);
            }
            return found;
        }
    }
}

namespace AutomaticFuel.Patches
{
    public static class Configs
    {
        /// <summary>Every container that woke, where fuel is looked for.</summary>
        public static List<Container> ContainerList = new List<Container>();
        public static void AddContainer(Container __instance) { ContainerList.Add(__instance); }
    }
}
