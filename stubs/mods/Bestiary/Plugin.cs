// Stand-in for the Bestiary mod 1.2.5: its fox and gray wolf, which breed and are made tameable once they are out.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Bestiary
{
    [BepInPlugin("radamanto.Bestiary", "Bestiary", "1.2.5")]
    public class BestiaryPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> tameableCanids;
        static readonly GameObject[] prefabs = { Creature("Bestiary_Fox"), Creature("Bestiary_GrayWolf") };

        private void Awake()
        {
            tameableCanids = Config.Bind("Taming", "Tameable Canids", true, "Fox and gray wolf can be tamed.");
            new Harmony("radamanto.Bestiary").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), prefix: new HarmonyMethod(typeof(BestiaryPlugin), nameof(Register)));
        }

        static GameObject Creature(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Character>();
            prefab.AddComponent<Procreation>().m_offspring = prefab;
            prefab.AddComponent<Taming>();
            return prefab;
        }

        static void Register(ZNetScene __instance) { __instance.m_prefabs.AddRange(prefabs); }
    }

    /// <summary>Gives the creature its Tameable once it has started, while the setting allows taming.</summary>
    public class Taming : MonoBehaviour
    {
        private void Start() { if (BestiaryPlugin.tameableCanids.Value && GetComponent<Tameable>() == null) gameObject.AddComponent<Tameable>(); }
    }
}
