// Stand-in for the BetterMap mod 1.1.0: creature pins on the map and trader icons among the location icons.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BetterMap.Scripts.Creatures;
using BetterMap.Scripts.Pins;
using HarmonyLib;
using UnityEngine;

namespace BetterMap
{
    [BepInPlugin("xtav1m.BetterMap", "BetterMap", "1.1.0")]
    public class BetterMapPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> showCreatures, revealTraders;
        private readonly CreatureTracker tracker = new CreatureTracker();

        private void Awake()
        {
            showCreatures = Config.Bind("Pins", "Show Creatures", true, "Pin the creatures around on the map.");
            revealTraders = Config.Bind("Pins", "Reveal Traders", true, "Show the traders' camps on the map.");
            new Harmony("xtav1m.BetterMap").Patch(AccessTools.Method(typeof(ZoneSystem), "GetLocationIcons"), postfix: new HarmonyMethod(typeof(NamedPinPatches), "ZoneSystem_GetLocationIcons_Postfix"));
        }

        private void Update() { if (Minimap.instance != null) tracker.Tick(); }
    }
}

namespace BetterMap.Scripts.Creatures
{
    public class CreatureTracker
    {
        private readonly Dictionary<Character, Minimap.PinData> pins = new Dictionary<Character, Minimap.PinData>();

        public bool ShouldTrack(Character character) { return !character.IsPlayer() && !character.IsDead(); }

        /// <summary>Pins the tracked creatures when the setting is on, drops the other pins, then moves the pins along.</summary>
        public void Tick()
        {
            bool show = BetterMapPlugin.showCreatures.Value;
            foreach (Character character in Character.GetAllCharacters())
            {
                Minimap.PinData pin;
                bool pinned = pins.TryGetValue(character, out pin);
                if (show && ShouldTrack(character))
                {
                    if (!pinned) pins[character] = Minimap.instance.AddPin(character.transform.position, Minimap.PinType.Icon3, character.m_name, false, false);
                }
                else if (pinned)
                {
                    Minimap.instance.RemovePin(pin);
                    pins.Remove(character);
                }
            }
            UpdatePositions();
        }

        public void UpdatePositions()
        {
            foreach (KeyValuePair<Character, Minimap.PinData> tracked in pins)
                if (tracked.Key != null) tracked.Value.m_pos = tracked.Key.transform.position;
        }
    }
}

namespace BetterMap.Scripts.Pins
{
    public static class NamedPins
    {
        /// <summary>Icons for the placed trader camps of the world.</summary>
        public static void RevealTraders(ZoneSystem zones, Dictionary<Vector3, string> icons)
        {
            if (!BetterMapPlugin.revealTraders.Value) return;
            var placed = (Dictionary<Vector2i, ZoneSystem.LocationInstance>)AccessTools.Field(typeof(ZoneSystem), "m_locationInstances").GetValue(zones);
            foreach (ZoneSystem.LocationInstance location in placed.Values)
                if (location.m_location.m_prefabName == "Vendor_BlackForest" || location.m_location.m_prefabName == "Hildir_camp")
                    icons[location.m_position] = location.m_location.m_prefabName;
        }
    }

    public static class NamedPinPatches
    {
        public static void ZoneSystem_GetLocationIcons_Postfix(ZoneSystem __instance, Dictionary<Vector3, string> icons) { NamedPins.RevealTraders(__instance, icons); }
    }
}
