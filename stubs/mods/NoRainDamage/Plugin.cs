// Stand-in for the No Rain Damage mod 1.3.1: rain wears building pieces by no more than a set share of the game's rain wear.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace NoRainDamage
{
    [BepInPlugin("uk.co.oliapps.valheim.noraindamage", "No Rain Damage", "1.3.1")]
    public class NoRainDamagePlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> maxRainDamagePercentage;

        private void Awake()
        {
            maxRainDamagePercentage = Config.Bind("General", "Max Rain Damage Percentage", 0f, "Share of the game's rain wear, in percent, that pieces still take.");
            new Harmony("uk.co.oliapps.valheim.noraindamage").Patch(AccessTools.Method(typeof(WearNTear), "UpdateWear"), prefix: new HarmonyMethod(typeof(NoRainDamagePlugin), nameof(Prefix)));
        }

        /// <summary>Runs instead of the game's wear update: a wet piece takes the set share of the game's rain wear.</summary>
        public static bool Prefix(WearNTear __instance, float time)
        {
            if (__instance.IsWet()) __instance.m_health -= time * maxRainDamagePercentage.Value / 100f;
            return false;
        }
    }
}
