/*
 * Restores the input handling of two bag and storage bridge plugins when the loot plugin is at one
 * of its pinned versions, and replaces the riding plugin's console skill-raise hook. For the older
 * loot version, a transpiler renames a setting string inside each bridge's Initialize, Initialize
 * is run again, and the bridge's _unavailable flag confirms that it came up. For the newer
 * versions, delegates to the loot plugin's prompt check and shard-press check are cached in
 * statics. A prefix then fills the bridge's fields in place of its Initialize, and its
 * ShouldYieldUse getter is answered from those delegates. The riding part caches the riding
 * plugin's skill table and a Skills.GetSkill delegate before it patches CheatRaiseSkill, so the
 * prefix always finds those fields set.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

public partial class ProfileCompatibilityFix : BaseUnityPlugin
{
    /// <summary>
    /// Set only by InstallModernBagCompatibility. InitializeModernBag copies it into each bridge's
    /// _promptOpen field, and ShouldYieldModernBag calls it directly.
    /// </summary>
    static Func<bool> modernEpicPrompt;
    static Func<InventoryGui, bool> modernEpicShardPress;
    /// <summary>
    /// Always returns false. It is installed as each bridge's _socketGridOpen, so that check never
    /// reports an open grid.
    /// </summary>
    static readonly Func<bool> noSharedSocketContainer = () => false;
    /// <summary>
    /// Keys are cast to Skills.SkillType, and each value carries an internalSkillName field that is
    /// read through ridingInternalName. Filled by InstallRidingMessageCompatibility.
    /// </summary>
    static IDictionary ridingSkills;
    static FieldInfo ridingInternalName;
    static Func<Skills, Skills.SkillType, Skills.Skill> ridingGetSkill;

    /// <summary>
    /// Each bridge is handled in its own try block, so one failing bridge logs a warning and the
    /// other is still tried.
    /// </summary>
    void RepairBagInputCompatibility()
    {
        PluginInfo epicLoot;
        if (!Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot", out epicLoot))
            return;
        if (epicLoot.Metadata.Version == new Version(0, 15, 4) || epicLoot.Metadata.Version == new Version(0, 15, 5))
        {
            InstallModernBagCompatibility(epicLoot);
            return;
        }
        if (epicLoot.Metadata.Version != new Version(0, 15, 1))
            return;
        string[][] bridges = new[]
        {
            new[] { "sighsorry.TrollingFishing", "1.1.5", "TrollingFishing.EpicLootBagCompatibility" },
            new[] { "sighsorry.UsefulTankards", "1.0.9", "UsefulTankards.EpicLootStorageCompatibility" }
        };
        foreach (string[] bridge in bridges)
        {
            PluginInfo plugin;
            // A bridge that is missing, or present at any version other than its pinned one, is
            // skipped without a message.
            if (!Chainloader.PluginInfos.TryGetValue(bridge[0], out plugin) || plugin.Metadata.Version != new Version(bridge[1]))
                continue;
            try
            {
                Type type = plugin.Instance.GetType().Assembly.GetType(bridge[2], true);
                MethodInfo initialize = AccessTools.Method(type, "Initialize", Type.EmptyTypes);
                // The transpiler must be in place before the Invoke below, so that the rerun of
                // Initialize reads the renamed setting. CurrentEpicLootOverlayField throws unless
                // exactly two strings match, and that exception lands in the catch.
                harmony.Patch(initialize, transpiler: new HarmonyMethod(typeof(ProfileCompatibilityFix), "CurrentEpicLootOverlayField"));
                initialize.Invoke(null, null);
                FieldInfo unavailable = AccessTools.Field(type, "_unavailable");
                // A missing field is treated the same as a bridge that still reports itself
                // unavailable.
                if (unavailable == null || (bool)unavailable.GetValue(null))
                    throw new InvalidOperationException("Bag input bridge remained unavailable");
                Logger.LogInfo("Recovered " + bridge[0] + " bag input bridge with Epic Loot SocketOverlayKey. Earlier startup warning is superseded.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Bag input recovery skipped for " + bridge[0] + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Unlike the older path, nothing here is caught, so a missing type, method or bridge field
    /// propagates to the caller. GetType with true throws on its own when a type is absent.
    /// </summary>
    void InstallModernBagCompatibility(PluginInfo epic)
    {
        Assembly assembly = epic.Instance.GetType().Assembly;
        MethodInfo promptOpen = AccessTools.PropertyGetter(assembly.GetType("EpicLoot.InventoryPromptHost", true), "IsOpen");
        MethodInfo shardPress = AccessTools.Method(assembly.GetType("EpicLoot.ShardStones.SocketOverlayInput", true), "IsShardSlotPress", new[] { typeof(InventoryGui) });
        if (promptOpen == null || shardPress == null)
            throw new MissingMethodException("Epic Loot 0.15.4/0.15.5 input contract changed");
        // No target object is passed, so binding succeeds only when the signatures match
        // Func<bool> and Func<InventoryGui, bool> exactly; otherwise CreateDelegate throws.
        modernEpicPrompt = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), promptOpen);
        modernEpicShardPress = (Func<InventoryGui, bool>)Delegate.CreateDelegate(typeof(Func<InventoryGui, bool>), shardPress);
        string[][] bridges = new[]
        {
            new[] { "sighsorry.TrollingFishing", "1.1.5", "TrollingFishing.EpicLootBagCompatibility" },
            new[] { "sighsorry.UsefulTankards", "1.0.9", "UsefulTankards.EpicLootStorageCompatibility" }
        };
        foreach (string[] bridge in bridges)
        {
            PluginInfo plugin;
            if (!Chainloader.PluginInfos.TryGetValue(bridge[0], out plugin) || plugin.Metadata.Version != new Version(bridge[1]))
                continue;
            Type type = plugin.Instance.GetType().Assembly.GetType(bridge[2], true);
            // All four fields are checked before any patch is applied, so a changed bridge fails
            // before its Initialize is replaced.
            foreach (string field in new[] { "_promptOpen", "_socketGridOpen", "_socketModifier", "_unavailable" })
            {
                if (AccessTools.Field(type, field) == null)
                    throw new MissingFieldException(type.FullName, field);
            }
            MethodInfo initialize = AccessTools.Method(type, "Initialize", Type.EmptyTypes);
            harmony.Patch(initialize, prefix: new HarmonyMethod(typeof(ProfileCompatibilityFix), "InitializeModernBag"));
            harmony.Patch(AccessTools.PropertyGetter(type, "ShouldYieldUse"), prefix: new HarmonyMethod(typeof(ProfileCompatibilityFix), "ShouldYieldModernBag"));
            // Invoking Initialize now runs the InitializeModernBag prefix instead of the bridge's
            // own body.
            initialize.Invoke(null, null);
            Logger.LogInfo("Recovered " + bridge[0] + " input with the audited current Epic Loot API; previous startup compatibility warning is superseded.");
        }
    }

    /// <summary>
    /// Harmony prefix for a bridge's Initialize. It writes the bridge's static fields by reflection
    /// on the patched method's declaring type, so one prefix serves both bridges. _socketModifier
    /// is left null and _unavailable becomes false. Returning false skips the original body.
    /// </summary>
    public static bool InitializeModernBag(MethodBase __originalMethod)
    {
        Type type = __originalMethod.DeclaringType;
        AccessTools.Field(type, "_promptOpen").SetValue(null, modernEpicPrompt);
        AccessTools.Field(type, "_socketGridOpen").SetValue(null, noSharedSocketContainer);
        AccessTools.Field(type, "_socketModifier").SetValue(null, null);
        AccessTools.Field(type, "_unavailable").SetValue(null, false);
        return false;
    }

    /// <summary>
    /// Replaces the ShouldYieldUse getter. It yields when a loot prompt is open, or when an
    /// inventory GUI exists and the input counts as a shard-slot press. Because &amp;&amp; binds
    /// tighter than ||, the GUI null check guards only the shard call.
    /// </summary>
    public static bool ShouldYieldModernBag(ref bool __result)
    {
        __result = modernEpicPrompt() || InventoryGui.instance != null && modernEpicShardPress(InventoryGui.instance);
        return false;
    }

    /// <summary>
    /// Only the pinned riding version is handled. A missing member throws after the skill table is
    /// read but before any patch is changed.
    /// </summary>
    void InstallRidingMessageCompatibility()
    {
        PluginInfo riding;
        if (!Chainloader.PluginInfos.TryGetValue("Ygg.BetterRiding", out riding) || riding.Metadata.Version != new Version(1, 0, 3))
            return;
        Type skill = riding.Instance.GetType().Assembly.GetType("SkillManager.Skill", true);
        ridingSkills = AccessTools.Field(skill, "skills").GetValue(null) as IDictionary;
        ridingInternalName = AccessTools.Field(skill, "internalSkillName");
        MethodInfo getSkill = AccessTools.Method(typeof(Skills), "GetSkill", new[] { typeof(Skills.SkillType) });
        if (ridingSkills == null || ridingInternalName == null || getSkill == null)
            throw new MissingMemberException("Better Riding skill bridge changed");
        ridingGetSkill = (Func<Skills, Skills.SkillType, Skills.Skill>)Delegate.CreateDelegate(typeof(Func<Skills, Skills.SkillType, Skills.Skill>), getSkill);
        MethodInfo cheatRaise = AccessTools.Method(typeof(Skills), "CheatRaiseSkill");
        MethodInfo legacyPatch = AccessTools.Method(skill, "Patch_Skills_CheatRaiseskill");
        // The riding plugin's own CheatRaiseSkill prefix is removed first, so its skills are
        // raised only by RaiseRidingSkillModern.
        harmony.Unpatch(cheatRaise, legacyPatch);
        harmony.Patch(cheatRaise, prefix: new HarmonyMethod(typeof(ProfileCompatibilityFix), "RaiseRidingSkillModern"));
    }

    /// <summary>
    /// Prefix for Skills.CheatRaiseSkill. The first riding skill whose internal name matches name,
    /// ignoring case under the current culture, is raised by value and clamped to 0..100; for
    /// example, level 95 plus 10 gives 100. The player sees the level truncated to an int, while
    /// the console prints the exact float. A match returns false, which skips the game's method; no
    /// match returns true and lets the game's method run. ___m_player is the instance's m_player
    /// field, injected by Harmony.
    /// </summary>
    public static bool RaiseRidingSkillModern(Skills __instance, string name, float value, Player ___m_player)
    {
        foreach (DictionaryEntry entry in ridingSkills)
        {
            string internalName = (string)ridingInternalName.GetValue(entry.Value);
            if (!string.Equals(internalName, name, StringComparison.CurrentCultureIgnoreCase))
                continue;
            Skills.SkillType type = (Skills.SkillType)entry.Key;
            Skills.Skill skill = ridingGetSkill(__instance, type);
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            ___m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + Localization.instance.Localize("$skill_" + type) + ": " + (int)skill.m_level, 0, skill.m_info.m_icon, false);
            global::Console.instance.Print("Skill " + internalName + " = " + skill.m_level);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Every ldstr of the old setting name is rewritten in place. The count check makes the patch
    /// throw, instead of applying partly, when the method no longer holds exactly two such strings.
    /// </summary>
    public static IEnumerable<CodeInstruction> CurrentEpicLootOverlayField(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        int count = 0;
        foreach (CodeInstruction instruction in code)
        {
            if (instruction.opcode == OpCodes.Ldstr && (string)instruction.operand == "SocketOverlayModifier")
            {
                instruction.operand = "SocketOverlayKey";
                count++;
            }
        }
        if (count != 2)
            throw new InvalidOperationException("Expected two old Epic Loot setting-name references, found " + count);
        return code;
    }
}
