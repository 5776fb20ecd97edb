// Stand-in for the ValheimBB mod: recipe and item tweaks when the item database wakes, and its compendium's entries.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimBB
{
    [BepInPlugin("local.valheim.valheimbb", "ValheimBB", "1.0.0")]
    public class ValheimBBPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("local.valheim.valheimbb").Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(ValheimBBPlugin), "Tweak"));
        }

        static void Tweak(ObjectDB __instance)
        {
            ApplyAmmoRecipeBatchTweaks(__instance);
            UpdateBearHeaddressRecipe(__instance);
            ApplyMuckshakeFoodTweaks(__instance);
            ApplyWeaponKnockbackTweaks(__instance);
            EnsureValheimBBCompendiumEntries();
        }

        static void Recipes(ObjectDB objectDB, string item, Action<Recipe> tweak)
        {
            foreach (Recipe recipe in objectDB.m_recipes) if (recipe.m_item != null && recipe.m_item.name.StartsWith(item, StringComparison.Ordinal)) tweak(recipe);
        }

        static void Items(ObjectDB objectDB, string item, Action<ItemDrop.SharedData> tweak)
        {
            foreach (GameObject prefab in objectDB.m_items) if (prefab != null && prefab.name.StartsWith(item, StringComparison.Ordinal)) tweak(prefab.GetComponent<ItemDrop>().m_itemData.m_shared);
        }

        /// <summary>Arrows are made 20 at a time.</summary>
        public static void ApplyAmmoRecipeBatchTweaks(ObjectDB objectDB) { Recipes(objectDB, "Arrow", r => r.m_amount = 20); }
        /// <summary>The bear headdress takes any one of its pelts.</summary>
        public static void UpdateBearHeaddressRecipe(ObjectDB objectDB) { Recipes(objectDB, "HelmetBear", r => r.m_requireOnlyOneIngredient = true); }
        public static void ApplyMuckshakeFoodTweaks(ObjectDB objectDB) { Items(objectDB, "Muckshake", s => s.m_weight = 0.5f); }
        public static void ApplyWeaponKnockbackTweaks(ObjectDB objectDB) { Items(objectDB, "Sledge", s => s.m_attackForce = 60f); }

        private static void EnsureValheimBBCompendiumEntries()
        {
            var entries = (List<string>)AccessTools.Field(typeof(Compendium), "m_entries").GetValue(Compendium.Instance);
            if (!entries.Contains("ValheimBB")) entries.Add("ValheimBB");
        }
    }

    public class CompendiumBase { protected List<string> m_entries = new List<string>(); }

    /// <summary>The compendium pages that the mod adds.</summary>
    public class Compendium : CompendiumBase
    {
        public static readonly Compendium Instance = new Compendium();
        public IList<string> Entries { get { return m_entries; } }
    }
}
