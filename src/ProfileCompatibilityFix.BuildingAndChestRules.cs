/*
 * Binds three settings and patches the game's damage entry points, plus the chest area-lease code
 * of one pinned version of the inventory-slot plugin. A prefix drops damage to creator-built
 * pieces when the attacker is a non-player character that is tamed or in the players' faction. For
 * the slot plugin, a postfix on its lease check clears this client's own stale lease token when no
 * transfer session or replay is active. Two transpilers swap fixed wait constants for calls that
 * read the setting at run time. The public counters record how often the building and lease rules
 * fired.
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

public partial class ProfileCompatibilityFix : BaseUnityPlugin
{
    static ConfigEntry<bool> protectFriendlyBuildings;
    static ConfigEntry<bool> recoverOwnChestLease;
    static ConfigEntry<bool> extendChestWait;
    static FieldInfo chestSession;
    static PropertyInfo chestReplay;
    /// <summary>
    /// Incremented by ProtectBuiltPiece for each dropped hit and never reset in this class.
    /// </summary>
    public static int BlockedFriendlyStructureHits { get; private set; }
    public static int RecoveredOrphanChestLeases { get; private set; }

    private void InstallBuildingAndChestRules()
    {
        protectFriendlyBuildings = Config.Bind("Combat", "Protect Player Buildings From Allied Creatures", true, "Prevent summoned/allied tamed creatures from damaging player-built pieces. Hostile creatures, player attacks and natural objects are unchanged. All peers need this bundle.");
        recoverOwnChestLease = Config.Bind("Containers", "Recover Abandoned Local Transfer Locks", true, "InventorySlots 1.6.18: clear only a local-owned chest lease issued to this client when no local transfer or replay is active. Never clears another player's lease or edits chest contents.");
        extendChestWait = Config.Bind("Containers", "Allow More Time For Chest Synchronization", true, "InventorySlots 1.6.18: allow 4 seconds for approval and 4 seconds for fresh ownership state. Original authorization, data revision and 8-second lease expiry remain enforced.");
        // WearNTear and Destructible both get the same prefix on their local Damage and on the
        // damage RPC, so a hit is checked on whichever path reaches the object.
        foreach (Type type in new[] { typeof(WearNTear), typeof(Destructible) })
        {
            harmony.Patch(AccessTools.Method(type, "Damage", new[] { typeof(HitData) }), prefix: new HarmonyMethod(typeof(ProfileCompatibilityFix), "ProtectBuiltPiece"));
            harmony.Patch(AccessTools.Method(type, "RPC_Damage", new[] { typeof(long), typeof(HitData) }), prefix: new HarmonyMethod(typeof(ProfileCompatibilityFix), "ProtectBuiltPiece"));
        }
        PluginInfo inventorySlots;
        if (Chainloader.PluginInfos.TryGetValue("sighsorry.InventorySlots", out inventorySlots) && inventorySlots.Metadata.Version == new Version(1, 6, 18))
        {
            Type type = inventorySlots.Instance.GetType();
            chestSession = AccessTools.Field(type, "_containerAreaSession");
            chestReplay = AccessTools.Property(type, "IsReplayingSharedContainerInteraction");
            // Both members are checked before any patch, so a changed slot plugin throws before
            // any of its methods are touched.
            if (chestSession == null || chestReplay == null)
                throw new MissingMemberException("InventorySlots transfer state changed");
            harmony.Patch(AccessTools.Method(type, "HasContainerAreaLease"), postfix: new HarmonyMethod(typeof(ProfileCompatibilityFix), "RecoverAbandonedLease"));
            harmony.Patch(AccessTools.Method(type, "TryRequestContainerAreaTarget"), transpiler: new HarmonyMethod(typeof(ProfileCompatibilityFix), "ExtendChestResponse"));
            harmony.Patch(AccessTools.Method(type, "RPC_ContainerAreaOwnershipResponse"), transpiler: new HarmonyMethod(typeof(ProfileCompatibilityFix), "ExtendChestState"));
        }
    }

    /// <summary>
    /// Returning false skips the original damage. For example, a tamed creature hitting a wall with
    /// a nonzero creator is dropped. The same creature hitting a piece whose GetCreator is 0 still
    /// does damage, and so does any player's hit. A disabled setting, a missing Piece, no attacker
    /// or null input lets the damage through.
    /// </summary>
    public static bool ProtectBuiltPiece(UnityEngine.Component __instance, HitData hit)
    {
        if (!protectFriendlyBuildings.Value || __instance == null || hit == null)
            return true;
        Piece piece = __instance.GetComponent<Piece>();
        if (piece == null || piece.GetCreator() == 0L)
            return true;
        Character attacker = hit.GetAttacker();
        if (attacker == null || attacker.IsPlayer())
            return true;
        bool friendlyCreature = attacker.GetFaction() == Character.Faction.Players || attacker.IsTamed();
        if (!friendlyCreature)
            return true;
        ProfileCompatibilityFix.BlockedFriendlyStructureHits++;
        return false;
    }

    /// <summary>
    /// Acts only when the original check reported a lease. A non-null session field or an active
    /// replay means a local transfer is in progress, and the lease is left alone.
    /// </summary>
    public static void RecoverAbandonedLease(ZDO zdo, ref bool __result)
    {
        if (!__result || !recoverOwnChestLease.Value || zdo == null || ZNet.instance == null || chestSession.GetValue(null) != null || (bool)chestReplay.GetValue(null, null))
            return;
        long localUid = ZNet.GetUID();
        // A lease is cleared only when the local UID is known and the chest's data is owned by
        // this peer and was requested by this same UID. Another player's lease is never touched.
        if (localUid == 0L || zdo.GetOwner() != localUid || zdo.GetLong("InventorySlots_AreaLeaseRequesterV1", 0L) != localUid)
            return;
        // Only the token key is zeroed; the requester and expiry keys stay as they were.
        zdo.Set("InventorySlots_AreaLeaseTokenV1", 0L);
        __result = false;
        ProfileCompatibilityFix.RecoveredOrphanChestLeases++;
    }

    /// <summary>
    /// Shared transpiler body. Each ldc.r4 equal to old becomes a call to the named zero-argument
    /// helper, which pushes a float as well, so the stack stays balanced. Exactly one match is
    /// required; zero or several matches throw, and the patch fails.
    /// </summary>
    static IEnumerable<CodeInstruction> ExtendChestConstant(IEnumerable<CodeInstruction> code, float old, string helper)
    {
        var instructions = code.ToList();
        int count = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldc_R4 && (float)instruction.operand == old)
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(ProfileCompatibilityFix), helper);
                count++;
            }
        }
        if (count != 1)
            throw new InvalidOperationException("InventorySlots deadline layout changed: " + helper + " matches=" + count);
        return instructions;
    }

    public static IEnumerable<CodeInstruction> ExtendChestResponse(IEnumerable<CodeInstruction> code)
    {
        return ExtendChestConstant(code, 2.5f, "ChestResponseSeconds");
    }

    public static IEnumerable<CodeInstruction> ExtendChestState(IEnumerable<CodeInstruction> code)
    {
        return ExtendChestConstant(code, 3f, "ChestStateSeconds");
    }

    /// <summary>
    /// With the setting on, the 2.5-second wait becomes 4 seconds. Off, it returns the original
    /// value, so disabling the setting restores the old timing without re-patching.
    /// </summary>
    public static float ChestResponseSeconds()
    {
        return extendChestWait.Value ? 4f : 2.5f;
    }

    /// <summary>
    /// Same scheme for the ownership-state wait: 3 seconds becomes 4, or stays 3 when the setting
    /// is off.
    /// </summary>
    public static float ChestStateSeconds()
    {
        return extendChestWait.Value ? 4f : 3f;
    }
}
