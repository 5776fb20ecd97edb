/*
 * Sets one configured interval, in minutes, for renewable harvests and planted crops. Pickables
 * qualify by prefab name, found either in the fixed Fruits list or in additionalHarvests, which
 * RegisterHarvests fills from the cultivator's build pieces. SceneReady configures the scene's
 * prefabs at once and starts DelayedReady. One frame later, DelayedReady registers harvests,
 * recounts and runs further setup. The plant and farm hooks express the same interval in seconds.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class ProfileCompatibilityFix : BaseUnityPlugin
{
    static ConfigEntry<int> fruitMinutes;
    public static readonly HashSet<string> Fruits = new HashSet<string>(StringComparer.Ordinal)
    {
        "RaspberryBush","BlueberryBush","BlueberriesVegvisirAsmodeus","CloudberryBush",
        "LingonberryBush","VineAsh","VineGreen","FH_RedAppleTree","FH_PearTree","FH_PeachTree","FH_PomegranateTree",
        "BCA_TomatoPlant","BCA_ChiliPepperPlant","BCA_Wild_Tomato","BCA_Wild_ChiliPepper"
    };
    static readonly HashSet<string> additionalHarvests = new HashSet<string>(StringComparer.Ordinal);
    public static int ConfiguredFruitPrefabs { get; private set; }
    public static int RepairedRespawnSchedules { get; private set; }
    public static int ConfiguredPlantPrefabs { get; private set; }
    public static bool FarmTimingHookApplied { get; private set; }

    static string PrefabName(GameObject go)
    {
        return go.name.Replace("(Clone)", "").Trim();
    }

    static bool SetFruit(Pickable p)
    {
        if (p == null)
            return false;
        string name = PrefabName(p.gameObject);
        // additionalHarvests is filled only by RegisterHarvests, so names taken from the
        // cultivator match only after it has run.
        if (!Fruits.Contains(name) && !additionalHarvests.Contains(name))
            return false;
        p.m_respawnTimeMinutes = fruitMinutes.Value;
        return true;
    }
    public static void FruitAwake(Pickable __instance) { SetFruit(__instance); }
    public static void FruitReady(Pickable __instance)
    {
        if (!SetFruit(__instance))
            return;
        ZNetView view = __instance.GetComponent<ZNetView>();
        // IsInvoking keeps a second schedule from being added. The first check comes after 2
        // seconds, then one every 60 seconds.
        if (view != null && view.IsValid() && __instance.gameObject.activeInHierarchy && !__instance.IsInvoking("UpdateRespawn"))
        { __instance.InvokeRepeating("UpdateRespawn", 2f, 60f); RepairedRespawnSchedules++; }
    }
    public static void PlantReady(Plant __instance)
    {
        if (__instance != null && __instance.GetComponent<Piece>() != null && __instance.m_grownPrefabs != null && __instance.m_grownPrefabs.Length > 0)
        { __instance.m_growTime = fruitMinutes.Value * 60; __instance.m_growTimeMax = fruitMinutes.Value * 60; }
    }

    static FieldInfo farmView;
    public static void FarmNewCycle(ref float __result) { __result = fruitMinutes.Value * 60f; }
    public static void FarmCurrentCycle(object __instance, ref double __result)
    {
        ZNetView view = farmView.GetValue(__instance) as ZNetView;
        // The current cycle is overridden only for an object whose view is valid and has a ZDO.
        if (view != null && view.IsValid() && view.GetZDO() != null) __result = fruitMinutes.Value * 60d;
    }
    static void RegisterHarvests()
    {
        if (ObjectDB.instance == null || ZNetScene.instance == null) return;
        GameObject cultivator = ObjectDB.instance.GetItemPrefab("Cultivator");
        ItemDrop tool = cultivator == null ? null : cultivator.GetComponent<ItemDrop>();
        PieceTable table = tool == null ? null : tool.m_itemData.m_shared.m_buildPieces;
        if (table != null) foreach (GameObject g in table.m_pieces)
        {
            if (g == null) continue; var p = g.GetComponent<Pickable>();
            // Pickables that yield Wood, Stone or Flint are left out, so a branch that returns
            // Wood keeps its own respawn time.
            if (p != null && p.m_respawnTimeMinutes > 0f && p.m_itemPrefab != null && p.m_itemPrefab.name != "Wood" && p.m_itemPrefab.name != "Stone" && p.m_itemPrefab.name != "Flint") additionalHarvests.Add(g.name);
        }
        int count=0;
        foreach (GameObject g in ZNetScene.instance.m_prefabs)
        {
            if (g==null)continue;var p=g.GetComponent<Plant>();if(p!=null&&p.GetComponent<Piece>()!=null&&p.m_grownPrefabs.Length>0){PlantReady(p);count++;}
        }
        ConfiguredPlantPrefabs=count;
    }
    /// <summary>
    /// Searches the declared fields of each type up the base chain, at any visibility, and returns
    /// null instead of failing when none matches.
    /// </summary>
    public static FieldInfo FindOptionalField(Type t, string name) { while(t!=null){var f=t.GetField(name,BindingFlags.DeclaredOnly|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static);if(f!=null)return f;t=t.BaseType;}return null; }

    static void SceneReady(ZNetScene __instance)
    { int count=0; foreach(GameObject g in __instance.m_prefabs) if(g!=null&&SetFruit(g.GetComponent<Pickable>()))count++; ConfiguredFruitPrefabs=count; self.StartCoroutine(self.DelayedReady()); }
    IEnumerator DelayedReady()
    {
        // The yield puts the remaining steps one frame after SceneReady. DowngradeableIdols'
        // static Apply receives ObjectDB.instance when that assembly is loaded.
        yield return null; ApplyMagicWeightPrefabs(); foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if(a.GetName().Name=="DowngradeableIdols"){Type t=a.GetType("DowngradeableIdols.Plugin");MethodInfo m=t==null?null:AccessTools.Method(t,"Apply");if(m!=null)m.Invoke(null,new object[]{ObjectDB.instance});}
        // Counting again after RegisterHarvests picks up cultivator pickables added in the
        // meantime, such as Pickable_Dandelion.
        if(ZNetScene.instance!=null){RegisterHarvests();int count=0;foreach(GameObject g in ZNetScene.instance.m_prefabs)if(g!=null&&SetFruit(g.GetComponent<Pickable>()))count++;ConfiguredFruitPrefabs=count;Logger.LogInfo("Harvest intervals set to "+fruitMinutes.Value+" minutes: "+count+" renewable harvest prefabs, "+ConfiguredPlantPrefabs+" plants.");RepairCreatureShaders();}
    }
    /// <summary>
    /// Removes the assembly-load handler and every patch made by this plugin's Harmony instance.
    /// </summary>
    void OnDestroy() { AppDomain.CurrentDomain.AssemblyLoad -= OnAssembly; if(harmony!=null)harmony.UnpatchSelf(); }
}
