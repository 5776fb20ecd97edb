// Stand-in for the Elemental Dragons mod 2.0.3: its dragon, breath and roar prefabs, with sound volumes set when made.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ElementalDragons
{
    [BepInPlugin("Ygg.ElementalDragons", "ElementalDragons", "2.0.3")]
    public class ElementalDragonsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            CreatureManager.PrefabManager.prefabs.Add(Prefab("FireDragon", 1f, 0.5f));
            ItemManager.PrefabManager.prefabs.Add(Prefab("FireDragon_Breath", 0f, 0.9f));
            new Harmony("Ygg.ElementalDragons").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), prefix: new HarmonyMethod(typeof(ElementalDragonsPlugin), nameof(Register)));
        }

        /// <summary>A networked prefab with a sound effect (ZSFX and its source) and a plain source on a child, where volumes are given.</summary>
        static GameObject Prefab(string name, float sfxVolume, float sourceVolume)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<ZNetView>();
            if (sfxVolume > 0f)
            {
                ZSFX sfx = prefab.AddComponent<ZSFX>();
                sfx.m_minVol = sfxVolume * 0.75f; sfx.m_maxVol = sfxVolume;
                prefab.AddComponent<AudioSource>();
            }
            if (sourceVolume > 0f)
            {
                var child = new GameObject("audio");
                child.transform.SetParent(prefab.transform);
                child.AddComponent<AudioSource>().volume = sourceVolume;
            }
            return prefab;
        }

        /// <summary>The roar is made when the scene first wakes; every prefab is registered with the scene.</summary>
        static void Register(ZNetScene __instance)
        {
            if (CreatureManager.PrefabManager.ZnetOnlyPrefabs.Count == 0) CreatureManager.PrefabManager.ZnetOnlyPrefabs.Add(Prefab("sfx_FireDragon_Roar", 1f, 0f));
            foreach (List<GameObject> list in new[] { CreatureManager.PrefabManager.prefabs, CreatureManager.PrefabManager.ZnetOnlyPrefabs, ItemManager.PrefabManager.prefabs, ItemManager.PrefabManager.ZnetOnlyPrefabs })
                __instance.m_prefabs.AddRange(list);
        }
    }
}

namespace CreatureManager
{
    public static class PrefabManager
    {
        public static List<GameObject> prefabs = new List<GameObject>();
        public static List<GameObject> ZnetOnlyPrefabs = new List<GameObject>();
    }
}

namespace ItemManager
{
    public static class PrefabManager
    {
        public static List<GameObject> prefabs = new List<GameObject>();
        public static List<GameObject> ZnetOnlyPrefabs = new List<GameObject>();
    }
}
