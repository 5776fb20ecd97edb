/*
 * Applies patches to a fixed list of plugin assemblies, chosen by assembly name as each one
 * arrives through OnAssembly. InstallCompat filters by name and records each name in patched, so a
 * second load or call does nothing. The patches for a name then run inside one try block, so a
 * failure is logged with the assembly name and that assembly's remaining patches are skipped.
 * Patch finds a method by name under all binding flags and does nothing when the type or method is
 * absent. RepairCreatureShaders runs on its own and swaps unsupported creature shaders for a
 * supported one found on a game prefab.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class ProfileCompatibilityFix : BaseUnityPlugin
{
    public static bool SummonColorHookApplied { get; private set; }
    public static int CreatureMaterialsFixed { get; private set; }
    static readonly string[] BbMethods = { "ApplyAmmoRecipeBatchTweaks", "UpdateBearHeaddressRecipe", "ApplyMuckshakeFoodTweaks", "ApplyWeaponKnockbackTweaks" };
    /// <summary>
    /// Matches the AppDomain.AssemblyLoad handler signature and forwards the loaded assembly to the
    /// instance method through self.
    /// </summary>
    static void OnAssembly(object sender,AssemblyLoadEventArgs e){self.InstallCompat(e.LoadedAssembly);}
    /// <summary>
    /// GetMethod without parameter types throws AmbiguousMatchException when several overloads
    /// share the name. Inside InstallCompat that exception is caught and logged.
    /// </summary>
    void Patch(Type t,string method,string prefix){if(t==null)return;var m=t.GetMethod(method,BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);if(m!=null)harmony.Patch(m,prefix:new HarmonyMethod(typeof(ProfileCompatibilityFix),prefix));}
    static readonly HashSet<string> patched=new HashSet<string>();
    void InstallCompat(Assembly a)
    {
        // patched.Add returns false for a name already seen, so each listed assembly is handled
        // once even if it arrives again. Names outside the list are never recorded.
        string n=a.GetName().Name; if(n!="CraftyCartsRemake"&&n!="ValheimBB"&&n!="DowngradeableIdols"&&n!="TerrainTools"&&n!="NoBuildDust"&&n!="More_World_Locations_AIO"&&n!="ReforgedPotential"&&n!="EpicLoot"&&n!="MagicRevamp"&&n!="FarmHeim")return; if(!patched.Add(n))return;
        try{
            // The farm plugin's cycle hooks are applied only at its pinned version. A missing type
            // or field throws into the catch below, and FarmTimingHookApplied is set only after
            // both patches succeed.
            if(n=="FarmHeim"){PluginInfo farm;if(Chainloader.PluginInfos.TryGetValue("marlthon.FarmHeim",out farm)&&farm.Metadata.Version==new Version(0,4,0)){Type p=a.GetType("FarmHeim.FarmPlantSystem",true);farmView=AccessTools.Field(p,"m_nview");if(farmView==null)throw new MissingFieldException("FarmPlantSystem.m_nview");harmony.Patch(AccessTools.Method(p,"SortearDuracaoDoCiclo",new[]{typeof(bool)}),postfix:new HarmonyMethod(typeof(ProfileCompatibilityFix),"FarmNewCycle"));harmony.Patch(AccessTools.Method(p,"ObterDuracaoAtualDoCiclo"),postfix:new HarmonyMethod(typeof(ProfileCompatibilityFix),"FarmCurrentCycle"));FarmTimingHookApplied=true;}else Logger.LogWarning("FarmHeim timing fix skipped for untested version.");}
            if(n=="CraftyCartsRemake")Patch(a.GetType("CraftyCartsRemake.CCR_ChangeContainerInventorySize"),"Postfix","CartGuard");
            // Every type in the assembly is scanned, so each BbMethods name found on any type gets
            // the same ReadyDatabase prefix.
            if(n=="ValheimBB")foreach(Type p in a.GetTypes()){foreach(string method in BbMethods)Patch(p,method,"ReadyDatabase");MethodInfo tutor=p.GetMethod("EnsureValheimBBCompendiumEntries",BindingFlags.Static|BindingFlags.NonPublic);if(tutor!=null)harmony.Patch(tutor,transpiler:new HarmonyMethod(typeof(ProfileCompatibilityFix),"OptionalTutorialField"));}
            if(n=="DowngradeableIdols")Patch(a.GetType("DowngradeableIdols.Plugin"),"Apply","ReadyIdols");
            if(n=="TerrainTools")foreach(Type p in a.GetTypes())Patch(p,"SetDescription","SetTerrainDescription");
            if(n=="NoBuildDust")Patch(a.GetType("NoBuildDust.ZNetSceneAwakePatch"),"Postfix","CleanMissingEffects");
            if(n=="More_World_Locations_AIO")Patch(a.GetType("More_World_Locations_AIO.Dungeons.Packs.DungeonPackRegistrar"),"Register","RepairPuzzleDefinition");
            if(n=="ReforgedPotential"){Type reforged=a.GetType("ReforgedPotential.ReforgedPotential+InventoryGuiPatch");Patch(reforged,"DoCraftingPrefix","ReforgedRequirements");PatchLegacyCheat(reforged,"DoCraftingPrefix");}
            // Same pinned-version pattern: the color prefix is applied, and SummonColorHookApplied
            // set, only when the exact ChangeColor overload exists.
            if(n=="MagicRevamp"){PluginInfo magic;if(Chainloader.PluginInfos.TryGetValue("blacks7ar.MagicRevamp",out magic)&&magic.Metadata.Version==new Version(1,5,1)){Type summon=a.GetType("MagicRevamp.Functions.SummonHelper",true);MethodInfo recolor=AccessTools.Method(summon,"ChangeColor",new[]{typeof(GameObject),typeof(Color)});if(recolor==null)throw new MissingMethodException("MagicRevamp SummonHelper.ChangeColor");harmony.Patch(recolor,prefix:new HarmonyMethod(typeof(ProfileCompatibilityFix),"KeepSummonColor"));SummonColorHookApplied=true;}else Logger.LogWarning("Summon color fix skipped for untested MagicRevamp version.");}
            if(n=="EpicLoot")PatchLegacyCheat(a.GetType("EpicLoot.CraftingV2.Piece_DropResources_Patch"),"Postfix");
            Logger.LogInfo("Installed scoped compatibility for "+n);
        }catch(Exception ex){Logger.LogError("Compatibility initialization failed for "+n+": "+ex);}
    }
    /// <summary>
    /// A supported Custom/Creature shader taken from the Boar prefab's renderers, inactive children
    /// included, becomes the replacement. Every loaded material that still uses an unsupported
    /// shader of that name is switched to it. CreatureMaterialsFixed adds up across calls and is
    /// never reset here.
    /// </summary>
    public static void RepairCreatureShaders()
    {
        Shader supported=null; ZNetScene scene=ZNetScene.instance; if(scene==null)return;
        GameObject boar=scene.GetPrefab("Boar"); if(boar!=null)foreach(Renderer renderer in boar.GetComponentsInChildren<Renderer>(true))foreach(Material material in renderer.sharedMaterials)if(material!=null&&material.shader!=null&&material.shader.name=="Custom/Creature"&&material.shader.isSupported){supported=material.shader;break;}
        // With no scene, no Boar prefab, or no supported shader on it, nothing is changed; only
        // the last two cases log a warning.
        if(supported==null){self.Logger.LogWarning("Creature shader repair skipped: supported vanilla shader unavailable.");return;}
        foreach(Material material in Resources.FindObjectsOfTypeAll<Material>())if(material!=null&&material.shader!=null&&material.shader.name=="Custom/Creature"&&!material.shader.isSupported){material.shader=supported;CreatureMaterialsFixed++;}
    }
}
