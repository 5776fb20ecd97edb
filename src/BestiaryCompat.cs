/*
 * Holds two independent patches. The first binds a config toggle and, only when the bestiary
 * add-on is at the exact version, prefixes Procreation.Procreate and ReadyForProcreation. Both
 * prefixes pass the private m_tameable field by reference to Ensure before the game code runs. The
 * second looks up the dragon add-on's prefab registries. It stores each sound component's
 * first-seen volume as a baseline and writes that baseline times a config multiplier. This is
 * reapplied after ZNetScene.Awake and on every multiplier change. Each Applied flag is set only
 * after its patching succeeds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

// Bestiary 1.2.5 fox/gray wolf can leave Procreation.m_tameable null while allowing
// breeding prerequisites. Repair only that null Tameable reference; do not alter
// wild canid tameability or spawn rates.
public static class BestiaryBreedingFix
{
    private static ConfigEntry<bool> enabled;
    public static int RepairedReferences { get; private set; }
    public static int SkippedUnavailableBreeding { get; private set; }
    public static bool Applied { get; private set; }

    public static void Install(BaseUnityPlugin plugin, Harmony harmony)
    {
        // Binding comes before the version check, so the setting appears in the config file even
        // when the patches are skipped.
        enabled = plugin.Config.Bind("Compatibility", "Repair Bestiary Breeding References", true,
            "Bestiary 1.2.5 fox/gray wolf: refresh a missing Tameable reference; skip breeding only while no Tameable component exists. Preserve taming settings, spawn rates, offspring and pregnancy data.");
        PluginInfo info;
        if (!Chainloader.PluginInfos.TryGetValue("radamanto.Bestiary", out info) ||
            info.Metadata.Version != new Version(1, 2, 5)) return;
        // VeryHigh priority runs these prefixes ahead of ordinary-priority prefixes on the same
        // methods, so the reference is handled before they see it.
        harmony.Patch(AccessTools.Method(typeof(Procreation), "Procreate"),
            prefix: new HarmonyMethod(typeof(BestiaryBreedingFix), "BeforeProcreate") { priority = Priority.VeryHigh });
        harmony.Patch(AccessTools.Method(typeof(Procreation), "ReadyForProcreation"),
            prefix: new HarmonyMethod(typeof(BestiaryBreedingFix), "BeforeReady") { priority = Priority.VeryHigh });
        Applied = true;
    }

    /// <summary>
    /// Harmony injects the private m_tameable field by ref through the triple-underscore name,
    /// letting Ensure replace it. Returning true lets the original Procreate run, and false skips
    /// it.
    /// </summary>
    public static bool BeforeProcreate(Procreation __instance, ref Tameable ___m_tameable)
    { return Ensure(__instance, ref ___m_tameable); }

    /// <summary>
    /// When Ensure returns false, the original is skipped and __result false makes the creature
    /// report not ready, so breeding is skipped for that check.
    /// </summary>
    public static bool BeforeReady(Procreation __instance, ref Tameable ___m_tameable, ref bool __result)
    {
        if (Ensure(__instance, ref ___m_tameable)) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// With the setting on and the reference null, takes the creature's Tameable component: found, it
    /// is stored and counted as repaired; none, breeding is skipped. Otherwise nothing changes.
    /// </summary>
    static bool Ensure(Procreation procreation, ref Tameable tameable)
    {
        if (!enabled.Value || tameable != null) return true;
        tameable = procreation.GetComponent<Tameable>();
        if (tameable != null) { RepairedReferences++; return true; }
        SkippedUnavailableBreeding++;
        return false;
    }
}

// ElementalDragons 2.0.3 hardcodes ZSFX/AudioSource settings when its prefabs
// are created. Preserve those baselines and scale only its own registered sound
// instances; all other assets, global volume, HearRange and AI detection remain.
public static class DragonAudioVolume
{
    /// <summary>
    /// Holds the collection objects themselves, read from the add-on's static fields, so prefabs
    /// added to them later are seen by each Apply.
    /// </summary>
    private static readonly List<System.Collections.IEnumerable> registries =
        new List<System.Collections.IEnumerable>();
    /// <summary>
    /// Baselines are captured on first sight only, so repeated Apply calls always scale the
    /// original value rather than compounding. A baseline of 1.0 with multiplier 0.5 gives 0.5
    /// every time, never 0.25.
    /// </summary>
    private static readonly Dictionary<ZSFX, Vector2> sfxBaseline = new Dictionary<ZSFX, Vector2>();
    private static readonly Dictionary<AudioSource, float> sourceBaseline = new Dictionary<AudioSource, float>();
    private static ConfigEntry<float> multiplier;
    private static ManualLogSource log;
    public static bool Applied { get; private set; }
    public static int SfxCount { get { return sfxBaseline.Count; } }
    public static int PlainSourceCount { get { return sourceBaseline.Count; } }

    public static void Install(BaseUnityPlugin plugin, Harmony harmony)
    {
        // The 0 to 1 range means volume can only be lowered or kept, never raised.
        multiplier = plugin.Config.Bind("Audio", "Elemental Dragons Volume Multiplier", 0.5F,
            new ConfigDescription("Volume of Elemental Dragons 2.0.3 registered sounds, relative to their original values. 0.5 halves volume; 1 restores it. Applies to newly spawned sounds. Does not change other mods, the global mixer or hearing/AI ranges.",
                new AcceptableValueRange<float>(0F, 1F)));
        PluginInfo info;
        if (!Chainloader.PluginInfos.TryGetValue("Ygg.ElementalDragons", out info) ||
            info.Metadata.Version != new Version(2, 0, 3)) return;
        log = BepInEx.Logging.Logger.CreateLogSource("Elemental Dragons Volume");
        try
        {
            Assembly asm = info.Instance.GetType().Assembly;
            // GetType with throwOnError true ends the install if either manager type is missing. A
            // missing or non-enumerable field is only skipped, but fewer than two collected
            // registries aborts.
            foreach (string typeName in new[] { "CreatureManager.PrefabManager", "ItemManager.PrefabManager" })
            {
                Type t = asm.GetType(typeName, true);
                foreach (string field in new[] { "prefabs", "ZnetOnlyPrefabs" })
                {
                    FieldInfo f = AccessTools.Field(t, field);
                    object value = f == null ? null : f.GetValue(null);
                    System.Collections.IEnumerable e = value as System.Collections.IEnumerable;
                    if (e != null) registries.Add(e);
                }
            }
            if (registries.Count < 2) throw new MissingFieldException("Dragon prefab registries");
            // ZNetScene.Awake runs after the prefab registries are populated.
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(typeof(DragonAudioVolume), "Apply") { priority = Priority.VeryHigh });
            // Apply walks only the registered prefabs, so a changed multiplier reaches sounds
            // created from them afterwards.
            multiplier.SettingChanged += delegate(object s, EventArgs e) { Apply(); };
            Apply();
            Applied = true;
            log.LogInfo("Own registered sound volumes x" + multiplier.Value + ": " +
                SfxCount + " ZSFX, " + PlainSourceCount + " plain sources.");
        }
        catch (Exception ex) { log.LogWarning("Dragon volume adjustment incomplete: " + ex.GetType().Name + ": " + ex.Message); }
    }

    public static void Apply()
    {
        // This stops a prefab listed in more than one registry from being processed twice in one
        // pass.
        HashSet<GameObject> seenPrefabs = new HashSet<GameObject>();
        foreach (System.Collections.IEnumerable registry in registries)
        {
            foreach (object value in registry)
            {
                GameObject prefab = value as GameObject;
                if (prefab == null || !seenPrefabs.Add(prefab)) continue;
                foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
                {
                    Vector2 baseline;
                    if (!sfxBaseline.TryGetValue(sfx, out baseline))
                    {
                        baseline = new Vector2(sfx.m_minVol, sfx.m_maxVol);
                        sfxBaseline.Add(sfx, baseline);
                    }
                    sfx.m_minVol = baseline.x * multiplier.Value;
                    sfx.m_maxVol = baseline.y * multiplier.Value;
                }
                foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                {
                    // AudioSources on the same GameObject as a ZSFX are left to the ZSFX scaling
                    // above, so they are not scaled by a second route.
                    if (source.GetComponent<ZSFX>() != null) continue;
                    float baseline;
                    if (!sourceBaseline.TryGetValue(source, out baseline))
                    {
                        baseline = source.volume;
                        sourceBaseline.Add(source, baseline);
                    }
                    source.volume = baseline * multiplier.Value;
                }
            }
        }
    }
}
