// Stand-in for the TeleportCreatures mod 0.4.0 (also 0.3.7): the creatures by the portal the player went through follow.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TeleportCreatures
{
    [BepInPlugin("odinplus.TeleportCreatures", "TeleportCreatures", "0.4.0")]
    public class TeleportCreaturesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("odinplus.TeleportCreatures");
            harmony.Patch(AccessTools.Method(typeof(TeleportWorld), "Teleport"), prefix: new HarmonyMethod(typeof(PortalTransitionState), "ObserveTeleport") { priority = Priority.Last });
            harmony.Patch(AccessTools.Method(typeof(Player), "TeleportTo"), postfix: new HarmonyMethod(typeof(AllyTransport), "Follow"));
        }
    }

    public static class PortalTransitionState
    {
        private static TeleportWorld _sourcePortal;
        private static float _observedAt;

        public static void ObservePortalEntry(TeleportWorld portal, Player player)
        {
            _sourcePortal = portal;
            _observedAt = Time.time;
        }

        /// <summary>The portal teleports the player (no other mod stopped it).</summary>
        private static void ObserveTeleport(TeleportWorld __instance, Player player, bool __runOriginal) { if (__runOriginal) ObservePortalEntry(__instance, player); }

        /// <summary>The portal entered in the last 30 seconds, if any.</summary>
        public static TeleportWorld Recent() { return _sourcePortal != null && Time.time - _observedAt <= 30f ? _sourcePortal : null; }
    }

    public enum TransitionKind { Portal, Teleport }
    public enum WaterPolicy { Ignore, Avoid, Require }

    public sealed class TransportCandidate
    {
        public Character Creature;
        public string PrefabName { get { return Utils.GetPrefabName(Creature.gameObject); } }
        public bool IsEnemy { get { return !Creature.IsTamed(); } }
    }

    public sealed class TransportConfig
    {
        public float Radius = 10f, Distance = 3f, Spacing = 1.5f;
        public int Attempts = 7;
        public WaterPolicy Water = WaterPolicy.Avoid;
    }

    public sealed class PlacementMetrics { public int Watery, Crowded; }

    public static class CreatureClearanceShape
    {
        /// <summary>A creature's root stands on the floor.</summary>
        public static float RootYForFloor(float floorY) { return floorY; }
    }

    public static class AllyTransport
    {
        private static readonly TransportConfig config = new TransportConfig();

        /// <summary>After the local player's teleport through a portal, the creatures near that portal are placed around the player.</summary>
        private static void Follow(Player __instance)
        {
            TeleportWorld portal = PortalTransitionState.Recent();
            if (__instance != Player.m_localPlayer || portal == null) return;
            var reserved = new List<Vector3>();
            var metrics = new PlacementMetrics();
            int index = 0;
            foreach (Character creature in Character.GetAllCharacters().ToArray())
            {
                if (creature.IsPlayer() || creature.IsDead() || Vector3.Distance(creature.transform.position, portal.transform.position) > config.Radius) continue;
                Vector3 placement;
                string failureReason;
                if (TryFindSafePlacement(__instance, new TransportCandidate { Creature = creature }, config, TransitionKind.Portal, reserved, index++, metrics, out placement, out failureReason))
                {
                    creature.transform.position = placement;
                    reserved.Add(placement);
                }
                else Debug.Log("TeleportCreatures: " + failureReason);
            }
        }

        public static bool TryFindSafePlacement(Player player, TransportCandidate creature, TransportConfig config, TransitionKind transitionKind,
            IReadOnlyCollection<Vector3> reservedPlacements, int animalIndex, PlacementMetrics metrics, out Vector3 placement, out string failureReason)
        {
            for (int attempt = 0; attempt < config.Attempts; attempt++)
            {
                Vector3 ground = CreateCandidate(player.transform.position, player.transform.rotation, attempt, config.Distance);
                if (!MatchesWaterPolicy(ground, config.Water)) { metrics.Watery++; continue; }
                Vector3 spot = new Vector3(ground.x, CreatureClearanceShape.RootYForFloor(ground.y), ground.z);
                if (reservedPlacements.Any(p => Vector3.Distance(p, spot) < config.Spacing)) { metrics.Crowded++; continue; }
                placement = spot;
                failureReason = null;
                return true;
            }
            placement = player.transform.position;
            failureReason = "no safe spot for " + creature.PrefabName;
            return false;
        }

        /// <summary>Attempts fan out in front of the player: straight ahead, then 15 degrees more to each side in turn.</summary>
        public static Vector3 CreateCandidate(Vector3 playerPosition, Quaternion rotation, int attempt, float distance)
        {
            float angle = (attempt + 1) / 2 * (attempt % 2 == 0 ? 15f : -15f);
            return playerPosition + rotation * (Quaternion.Euler(0f, angle, 0f) * Vector3.forward) * distance;
        }

        public static bool MatchesWaterPolicy(Vector3 groundPosition, WaterPolicy policy)
        {
            bool underWater = Floating.GetLiquidLevel(groundPosition) > groundPosition.y;
            return policy == WaterPolicy.Ignore || (policy == WaterPolicy.Require) == underWater;
        }
    }
}
