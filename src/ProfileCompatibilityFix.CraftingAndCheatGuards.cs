/*
 * Provides Harmony hooks that guard crafting upgrades, containers and cheat-flag reads, along with
 * readiness checks and a repair for puzzle definitions. Each hook counts what it rejects or fixes
 * in a static counter. Prefixes take their targets as __0 and __1 and skip the original method by
 * returning false. Two transpilers redirect calls inside patched methods: ZDO.GetBool goes to
 * ReadCheatRevision and AccessTools.Field goes to FindOptionalField. Both redirects rely on the
 * replacement being static, with the same argument order as the call it replaces.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

public partial class ProfileCompatibilityFix : BaseUnityPlugin
{
    public static int GuardedContainers { get; private set; }
    public static int PuzzleDefinitionsFixed { get; private set; }
    public static int RejectedUnsafeUpgrades { get; private set; }
    public static int LegacyCheatTargets { get; private set; }
    static Func<ZDO,bool,bool> nativeCheatRead;
    static readonly FieldInfo craftRecipe=AccessTools.Field(typeof(InventoryGui),"m_craftRecipe");
    static readonly FieldInfo craftItem=AccessTools.Field(typeof(InventoryGui),"m_craftUpgradeItem");
    /// <summary>
    /// Nothing is patched when the type, the method or nativeCheatRead is missing, and
    /// LegacyCheatTargets counts only methods actually patched.
    /// </summary>
    void PatchLegacyCheat(Type t,string name){if(t==null||nativeCheatRead==null)return;MethodInfo m=AccessTools.Method(t,name);if(m==null)return;harmony.Patch(m,transpiler:new HarmonyMethod(typeof(ProfileCompatibilityFix),"ModernCheatRead"));LegacyCheatTargets++;}
    static IEnumerable<CodeInstruction> ModernCheatRead(IEnumerable<CodeInstruction> code)
    {
        var instructions=code.ToList();MethodInfo get=AccessTools.Method(typeof(ZDO),"GetBool",new[]{typeof(int),typeof(bool)});
        // Every GetBool(int,bool) call is redirected, not only cheat reads. The instance, key and
        // fallback already on the stack become ReadCheatRevision's three arguments, so the opcode
        // must become a plain call.
        foreach(CodeInstruction instruction in instructions) if((instruction.opcode==OpCodes.Call||instruction.opcode==OpCodes.Callvirt)&&object.Equals(instruction.operand,get)){instruction.opcode=OpCodes.Call;instruction.operand=AccessTools.Method(typeof(ProfileCompatibilityFix),"ReadCheatRevision");}
        return instructions;
    }
    static IEnumerable<CodeInstruction> OptionalTutorialField(IEnumerable<CodeInstruction> code)
    {
        MethodInfo field=AccessTools.Method(typeof(AccessTools),"Field",new[]{typeof(Type),typeof(string)});
        foreach(CodeInstruction instruction in code)
        {
            if(instruction.opcode==OpCodes.Call&&object.Equals(instruction.operand,field))instruction.operand=AccessTools.Method(typeof(ProfileCompatibilityFix),"FindOptionalField");
            yield return instruction;
        }
    }
    /// <summary>
    /// Only the cheat key goes to nativeCheatRead, and only once that reader has been set; every
    /// other key reads the ZDO as before.
    /// </summary>
    public static bool ReadCheatRevision(ZDO zdo,int key,bool fallback){return key==ZDOVars.s_cheated&&nativeCheatRead!=null?nativeCheatRead(zdo,fallback):zdo.GetBool(key,fallback);}
    public static bool ReforgedRequirements(InventoryGui __0,Player __1,ref bool __result)
    {
        if(__1==null||__0==null){__result=false;RejectedUnsafeUpgrades++;return false;}
        // Outside an upgrader station, the original check runs unchanged.
        CraftingStation station=__1.GetCurrentCraftingStation(); if(station==null||!station.m_upgrader)return true;
        var recipe=(Recipe)craftRecipe.GetValue(__0);var item=(ItemDrop.ItemData)craftItem.GetValue(__0);
        bool ok=recipe!=null&&recipe.m_item!=null&&item!=null&&__1.GetInventory().ContainsItem(item)&&recipe.m_resources!=null&&recipe.m_resources.Any(r=>r!=null&&r.m_upgraderResource&&r.m_resItem!=null);
        // Requirements are checked at the next quality, so an item at quality 2 is tested against
        // the recipe at quality 3. A no-cost cheat or the NoWorkbench key waives the cost. A
        // one-ingredient recipe also needs GetAmount to name an extra item.
        if(ok){int q=item.m_quality+1,need;ItemDrop.ItemData extra;recipe.GetAmount(q,out need,out extra,1);bool noCost=__1.NoCostCheat()||(ZoneSystem.instance!=null&&ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench));ok=(noCost||__1.HaveRequirements(recipe,false,q,1))&&(!recipe.m_requireOnlyOneIngredient||extra!=null);}
        // A check that passes still lets the original method decide; only failures are forced to
        // false.
        if(ok)return true;__result=false;RejectedUnsafeUpgrades++;return false;
    }
    public static bool CartGuard(Container __0){if(__0==null||AccessTools.Field(typeof(Container),"m_nview").GetValue(__0)==null||__0.GetInventory()==null){GuardedContainers++;return false;}return true;}
    /// <summary>
    /// More than 100 recipes are needed, so a database holding exactly 100 is not ready.
    /// </summary>
    public static bool ReadyDatabase(ObjectDB __0){return __0!=null&&__0.m_recipes!=null&&__0.m_recipes.Count>100&&__0.GetItemPrefab("Wood")!=null;}
    public static bool ReadyIdols(ObjectDB __0){return ReadyDatabase(__0)&&ZNetScene.instance!=null&&ZNetScene.instance.GetPrefab("piece_workbench")!=null;}

    public static void RepairPuzzleDefinition(object __0)
    {
        if(__0==null)return;
        Type definitionType=__0.GetType();PropertyInfo nameProperty=definitionType.GetProperty("Name");
        if(nameProperty==null||(string)nameProperty.GetValue(__0,null)!="UndergroundRuins")return;
        PropertyInfo prefabsProperty=definitionType.GetProperty("CustomPrefabs");
        Array customPrefabs=prefabsProperty==null?null:prefabsProperty.GetValue(__0,null) as Array;
        if(customPrefabs==null)return;
        object original=null;
        foreach(object custom in customPrefabs)
        {
            if(custom==null)continue;
            string name=(string)custom.GetType().GetProperty("Name").GetValue(custom,null);
            // An existing 8_PuzzleStand ends the repair, so running it again adds nothing.
            if(name=="8_PuzzleStand")return;
            if(name=="0_PuzzleStand")original=custom;
        }
        if(original==null){self.Logger.LogWarning("Puzzle repair skipped: original stand definition unavailable.");return;}
        var additional=Activator.CreateInstance(original.GetType());
        // Makes a shallow copy of the public read-write, non-indexed properties; the copy is then
        // renamed to 8_PuzzleStand.
        foreach(PropertyInfo property in original.GetType().GetProperties(BindingFlags.Public|BindingFlags.Instance))
            if(property.CanRead&&property.CanWrite&&property.GetIndexParameters().Length==0)
                property.SetValue(additional,property.GetValue(original,null),null);
        additional.GetType().GetProperty("Name").SetValue(additional,"8_PuzzleStand",null);
        // Builds a new array one longer than the old, with the same element type. For example,
        // eight definitions become nine, with the clone at index 8.
        Array repaired=Array.CreateInstance(customPrefabs.GetType().GetElementType(),customPrefabs.Length+1);
        Array.Copy(customPrefabs,repaired,customPrefabs.Length);repaired.SetValue(additional,customPrefabs.Length);
        prefabsProperty.SetValue(__0,repaired,null);PuzzleDefinitionsFixed++;
    }
}
