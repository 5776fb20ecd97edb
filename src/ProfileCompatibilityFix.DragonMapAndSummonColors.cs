/*
 * Adds two optional behaviours: a dragon-only creature filter for one exact BetterMap version, and
 * a prefix that skips its patched method for objects named BMR_Summon. The filter patches
 * BetterMap's tracker in three ways. ShouldTrack rejects non-dragons, UpdatePositions runs at most
 * every 0.2 seconds, and Tick's single config read is replaced so that tracking stays on while the
 * filter is enabled. All three hooks add nothing while dragonOnly is false.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

public partial class ProfileCompatibilityFix : BaseUnityPlugin
{
    static ConfigEntry<bool> dragonOnly;
    static ConfigEntry<bool> keepSummonColors;
    public static bool DragonFilterApplied { get; private set; }
    public static int PreventedDarkSummons { get; private set; }

    private void InstallDragonMapFilter()
    {
        PluginInfo betterMap;
        if (Chainloader.PluginInfos.TryGetValue("xtav1m.BetterMap", out betterMap))
        {
            if (betterMap.Metadata.Version == new Version(1, 1, 0))
            {
                // GetType with true throws if the tracker type is absent, and a failed patch also
                // throws. DragonFilterApplied is therefore set only after all three patches
                // succeed.
                Type tracker = betterMap.Instance.GetType().Assembly.GetType("BetterMap.Scripts.Creatures.CreatureTracker", true);
                harmony.Patch(AccessTools.Method(tracker, "ShouldTrack"), prefix: new HarmonyMethod(typeof(ProfileCompatibilityFix), "FilterDragonPin"));
                harmony.Patch(AccessTools.Method(tracker, "UpdatePositions"), prefix: new HarmonyMethod(typeof(ProfileCompatibilityFix), "LimitDragonPinRefresh"));
                harmony.Patch(AccessTools.Method(tracker, "Tick"), transpiler: new HarmonyMethod(typeof(ProfileCompatibilityFix), "DragonTrackerGate"));
                DragonFilterApplied = true;
            }
            else Logger.LogWarning("Dragon-only map filter skipped for untested BetterMap version " + betterMap.Metadata.Version);
        }
        Logger.LogInfo("Dragon-only map filter=" + DragonFilterApplied);
    }

    public static bool DragonPinsEnabled(ConfigEntry<bool> original)
    {
        // This replaces BetterMap's own setting in Tick, so tracking runs when either that setting
        // or the dragon-only option is on.
        return dragonOnly.Value || original.Value;
    }

    public static IEnumerable<CodeInstruction> DragonTrackerGate(IEnumerable<CodeInstruction> code)
    {
        var instructions = code.ToList();
        MethodInfo get = AccessTools.PropertyGetter(typeof(ConfigEntry<bool>), "Value");
        int count = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) && object.Equals(instruction.operand, get))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(ProfileCompatibilityFix), "DragonPinsEnabled");
                count++;
            }
        }
        // Exactly one read must be replaced; any other count throws, so the patch fails instead of
        // rewriting an unexpected body.
        if (count != 1)
            throw new InvalidOperationException("BetterMap creature gate changed; expected one boolean read.");
        return instructions;
    }

    public static bool KeepSummonColor(GameObject __0)
    {
        if (keepSummonColors.Value && __0 != null && __0.name.StartsWith("BMR_Summon", StringComparison.Ordinal))
        {
            PreventedDarkSummons++;
            return false;
        }
        return true;
    }

    static readonly HashSet<string> WildDragons = new HashSet<string>(StringComparer.Ordinal)
    {
        "Dragon_Fire_Wild", "Dragon_Frost_Wild", "Dragon_Lightning_Wild", "Dragon_Poison_Wild"
    };

    public static bool IsWildDragonName(string name)
    {
        // "Dragon_Fire_Wild(Clone)" and "Dragon_Fire_Wild (Clone)" both reduce to Dragon_Fire_Wild
        // and match.
        return name != null && WildDragons.Contains(name.Replace("(Clone)", "").Trim());
    }

    public static bool FilterDragonPin(Character __0, ref bool __result)
    {
        if (!dragonOnly.Value)
            return true;
        // Non-dragons are rejected without running ShouldTrack, while dragons still go through it.
        if (__0 == null || !IsWildDragonName(__0.gameObject.name))
        {
            __result = false;
            return false;
        }
        return true;
    }

    static float nextDragonPinPosition;
    public static bool LimitDragonPinRefresh()
    {
        if (!dragonOnly.Value)
            return true;
        if (Time.unscaledTime < nextDragonPinPosition)
            return false;
        // A call at 10.0 seconds allows the next one at 10.2, and calls in between are skipped.
        // Unscaled time keeps the limit independent of the game's time scale.
        nextDragonPinPosition = Time.unscaledTime + 0.2f;
        return true;
    }
}
