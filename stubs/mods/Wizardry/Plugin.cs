// Stand-in for the Wizardry mod 1.2.3: its Surtling summon sounds, registered with the game's network prefabs.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Wizardry
{
    [BepInPlugin("Therzie.Wizardry", "Wizardry", "1.2.3")]
    public class WizardryPlugin : BaseUnityPlugin
    {
        static readonly List<GameObject> sounds = new List<GameObject>();

        /// <summary>Short-lived sound objects; the cast and prespawn sounds have no network view of their own.</summary>
        private void Awake()
        {
            foreach (string name in new[] { "sfx_summonsurtling_cast_TW", "sfx_summonsurtling_prespawn_TW", "sfx_surtling_pet_TW", "sfx_summonsurtling_spawn_TW" })
            {
                var sound = new GameObject(name);
                sound.SetActive(false);
                if (sounds.Count >= 2) sound.AddComponent<ZNetView>();
                sound.AddComponent<AudioSource>();
                sound.AddComponent<TimedDestruction>().m_timeout = 3f;
                sounds.Add(sound);
            }
            new Harmony("Therzie.Wizardry").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), prefix: new HarmonyMethod(typeof(WizardryPlugin), nameof(AddSounds)));
        }

        private static void AddSounds(ZNetScene __instance) { __instance.m_prefabs.AddRange(sounds); }
    }
}
