// Stand-in for the TrollingFishing mod 1.1.5: its fishing bag's bridge to Epic Loot's inventory input.
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TrollingFishing
{
    [BepInPlugin("sighsorry.TrollingFishing", "TrollingFishing", "1.1.5")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class TrollingFishingPlugin : BaseUnityPlugin
    {
        private void Awake() { EpicLootBagCompatibility.Initialize(); }
    }

    /// <summary>The bag's use input gives way while Epic Loot's prompt or socket grid is open.</summary>
    public static class EpicLootBagCompatibility
    {
        private static Func<bool> _promptOpen, _socketGridOpen;
        private static ConfigEntry<KeyCode> _socketModifier;
        private static bool _unavailable = true;

        public static bool ShouldYieldUse { get { return !_unavailable && (_promptOpen() || _socketGridOpen()); } }

        /// <summary>Binds Epic Loot's prompt and its socket overlay modifier setting.</summary>
        public static void Initialize()
        {
            PluginInfo loot;
            if (!Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot", out loot)) return;
            ConfigFile config = loot.Instance.Config;
            if (!config.ContainsKey(new ConfigDefinition("Input", "SocketOverlayModifier")))
            {
                Debug.LogWarning("TrollingFishing: Epic Loot's socket overlay setting not found; the bag ignores Epic Loot's input.");
                return;
            }
            _socketModifier = (ConfigEntry<KeyCode>)config[new ConfigDefinition("Input", "SocketOverlayModifier")];
            _promptOpen = AccessTools.MethodDelegate<Func<bool>>(AccessTools.PropertyGetter(loot.Instance.GetType().Assembly.GetType("EpicLoot.InventoryPromptHost"), "IsOpen"));
            _socketGridOpen = () => InventoryGui.IsVisible() && Input.GetKey(_socketModifier.Value);
            _unavailable = false;
        }
    }
}
