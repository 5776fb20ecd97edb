/*
 * Two static handlers fix game content as it loads. SetTerrainDescription resolves a prefab by
 * name through a prefab manager reached by reflection and copies the given text onto its Piece.
 * CleanMissingEffects walks the scene's registered prefabs and strips effect entries that have no
 * prefab from their placement and destruction lists. Both report their work through the static
 * counters, and a missing target is only logged.
 */
using BepInEx;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

public partial class ProfileCompatibilityFix : BaseUnityPlugin
{
    public static int TerrainDescriptionsFixed { get; private set; }
    public static int MissingEffectsRemoved { get; private set; }

    public static bool SetTerrainDescription(string __0, string __1)
    {
        Type type = Type.GetType("Jotunn.Managers.PrefabManager, Jotunn");
        object instance = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null, null);
        var getPrefab = type.GetMethod("GetPrefab", new[] { typeof(string) });
        GameObject prefab = (GameObject)getPrefab.Invoke(instance, new object[] { __0 });
        Piece piece = prefab == null ? null : prefab.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_description = __1;
            TerrainDescriptionsFixed++;
        }
        else
            self.Logger.LogWarning("Terrain description target genuinely absent: " + __0);
        // False skips the patched original when this runs as a Harmony prefix, even when no piece
        // was found.
        return false;
    }
    public static void CleanMissingEffects(ZNetScene __0)
    {
        foreach (GameObject prefab in __0.m_prefabs)
        {
            if (prefab == null)
                continue;
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
                CleanEffects(piece.m_placeEffect);
            WearNTear damage = prefab.GetComponent<WearNTear>();
            if (damage != null)
                CleanEffects(damage.m_destroyedEffect);
        }
    }
    static void CleanEffects(EffectList effects)
    {
        if (effects == null)
            return;
        if (effects.m_effectPrefabs == null)
        {
            effects.m_effectPrefabs = new EffectList.EffectData[0];
            return;
        }
        int original = effects.m_effectPrefabs.Length;
        // Entries that are null or lack a prefab are dropped; with 5 entries and 2 such, 3 remain
        // and the counter grows by 2.
        effects.m_effectPrefabs = effects.m_effectPrefabs.Where(x => x != null && x.m_prefab != null).ToArray();
        MissingEffectsRemoved += original - effects.m_effectPrefabs.Length;
    }
}
