// Stand-in for the NoBuildDust mod: the dust effects of placing and destroying pieces removed when the scene wakes.
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace NoBuildDust
{
    [BepInPlugin("local.valheim.nobuilddust", "NoBuildDust", "1.0.0")]
    public class NoBuildDustPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("local.valheim.nobuilddust").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(ZNetSceneAwakePatch), "Postfix"));
        }
    }

    public static class ZNetSceneAwakePatch
    {
        public static void Postfix(ZNetScene __instance)
        {
            foreach (GameObject prefab in __instance.m_prefabs)
            {
                if (prefab == null) continue;
                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null) NoDust(piece.m_placeEffect);
                WearNTear wear = prefab.GetComponent<WearNTear>();
                if (wear != null) NoDust(wear.m_destroyedEffect);
            }
        }

        static void NoDust(EffectList effects)
        {
            effects.m_effectPrefabs = effects.m_effectPrefabs.Where(e => !e.m_prefab.name.Contains("dust")).ToArray();
        }
    }
}
