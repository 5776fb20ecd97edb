/*
 * Makes a fixed set of magic items weightless while the zeroMagicWeight setting is on. An item
 * matches either by its shared name token or by the name of its drop prefab, each checked against
 * a hard-coded ordinal set. OverrideMagicWeight has the shape of a Harmony postfix on an ItemData
 * weight getter and forces that result to 0. ApplyMagicWeightPrefabs writes 0 into the shared data
 * of matching ObjectDB prefabs and records how many it changed. Both read zeroMagicWeight.Value,
 * so the entry must be assigned before either of them runs.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ProfileCompatibilityFix : BaseUnityPlugin
{
    static ConfigEntry<bool> zeroMagicWeight;
    /// <summary>
    /// Count from the last full ApplyMagicWeightPrefabs pass. Each pass overwrites it rather than
    /// adding to it, and it keeps its old value when the method returns early.
    /// </summary>
    public static int ZeroWeightPrefabs { get; private set; }

    /// <summary>
    /// The ordinal comparison makes matching exact and case-sensitive, so each entry must equal the
    /// prefab's GameObject name character for character.
    /// </summary>
    static readonly HashSet<string> ZeroWeightPrefabsAllowed = new HashSet<string>(StringComparer.Ordinal)
    {
        "BMR_PaperLow","BMR_PaperHigh","BMR_PaperAncient","BMR_FireEssence","BMR_IceEssence","BMR_LightningEssence","BMR_PoisonEssence",
        "BMR_FireScroll1","BMR_FireScroll2","BMR_FireScroll3","BMR_FireScroll4","BMR_FireScroll5","BMR_FireScroll6",
        "BMR_HealScroll1","BMR_HealScroll2","BMR_HealScroll3","BMR_HealScroll4","BMR_HealScroll5","BMR_HealScroll6",
        "BMR_IceScroll1","BMR_IceScroll2","BMR_IceScroll3","BMR_IceScroll4","BMR_IceScroll5","BMR_IceScroll6",
        "BMR_LightningScroll1","BMR_LightningScroll2","BMR_LightningScroll3","BMR_LightningScroll4","BMR_LightningScroll5","BMR_LightningScroll6",
        "BMR_PoisonScroll1","BMR_PoisonScroll2","BMR_PoisonScroll3","BMR_PoisonScroll4","BMR_PoisonScroll5","BMR_PoisonScroll6",
        "BMR_BoarScroll","BMR_NeckScroll","BMR_GreydwarfScroll","BMR_GreydwarfEliteScroll","BMR_SkeletonScroll","BMR_TrollScroll",
        "BMR_DraugrScroll","BMR_DraugrRangeScroll","BMR_AbominationScroll","BMR_WolfScroll","BMR_HatchlingScroll","BMR_UlvScroll",
        "BMR_StoneGolem","BMR_FenringCultistScroll","BMR_BatScroll","BMR_LoxScroll","BMR_GoblinScroll","BMR_GoblinArcherScroll",
        "BMR_GoblinBruteScroll","BMR_DeathsquitoScroll","BMR_SeekerScroll","BMR_SeekerBruteScroll","BMR_AsksvinScroll","BMR_CharredMeleeScroll",
        "BMR_BlobLavaScroll","BMR_BlobScroll","BMR_BlobTarScroll","BMR_FallenValkyrieScroll","BMR_SurtlingScroll","BMR_WraithScroll",
        "BMR_MeteorScroll","BMR_FrostSpikeScroll","BMR_LightningStormScroll","BMR_PoisonMistScroll","BMR_FireWispScroll","BMR_PortalScroll",
        "BMR_ClusterBombScroll","BMR_FrostBombScroll","BMR_ShieldScroll","BMR_DemisterScroll","BMR_RepairScroll","BMR_SailingScroll",
        "BMR_WoodCuttingScroll1","BMR_WoodCuttingScroll2","BMR_WoodCuttingScroll3","BMR_WoodCuttingScroll4","BMR_WoodCuttingScroll5","BMR_WoodCuttingScroll6",
        "BMR_ComfortScroll1","BMR_ComfortScroll2","BMR_ComfortScroll3","BMR_ComfortScroll4","BMR_ComfortScroll5","BMR_ComfortScroll6",
        "BMR_CleanseScroll1","BMR_CleanseScroll2","BMR_CleanseScroll3","BMR_CleanseScroll4","BMR_CleanseScroll5","BMR_CleanseScroll6",
        "FreyjaEssence_TW","ArcaneScroll_BlackForest_TW","ArcaneScroll_Swamp_TW","ArcaneScroll_Mountain_TW","ArcaneScroll_Plains_TW",
        "ArcaneScroll_Mistlands_TW","ArcaneScroll_DamageBuff_TW","ArcaneScroll_SpeedBuff_TW","ArcaneScroll_JumpBuff_TW","ArcaneScroll_SlowfallBuff_TW",
        "Essence_Fire","Essence_Frost","Essence_Lightning","Essence_Poison",
        "EssenceMagic","EssenceRare","EssenceEpic","EssenceLegendary","EssenceMythic","EssenceAncient"
    };

    /// <summary>
    /// Compared with m_shared.m_name, the raw token and not the translated text. The last six
    /// entries each contain two tokens joined by a space and match only that whole string.
    /// </summary>
    static readonly HashSet<string> ZeroWeightTokens = new HashSet<string>(StringComparer.Ordinal)
    {
        "$bmr_essence_fire","$bmr_essence_ice","$bmr_essence_lightning","$bmr_essence_poison",
        "$bmr_scroll_fire1","$bmr_scroll_fire2","$bmr_scroll_fire3","$bmr_scroll_fire4","$bmr_scroll_fire5","$bmr_scroll_fire6",
        "$bmr_scroll_heal1","$bmr_scroll_heal2","$bmr_scroll_heal3","$bmr_scroll_heal4","$bmr_scroll_heal5","$bmr_scroll_heal6",
        "$bmr_scroll_ice1","$bmr_scroll_ice2","$bmr_scroll_ice3","$bmr_scroll_ice4","$bmr_scroll_ice5","$bmr_scroll_ice6",
        "$bmr_scroll_lightning1","$bmr_scroll_lightning2","$bmr_scroll_lightning3","$bmr_scroll_lightning4","$bmr_scroll_lightning5","$bmr_scroll_lightning6",
        "$bmr_scroll_poison1","$bmr_scroll_poison2","$bmr_scroll_poison3","$bmr_scroll_poison4","$bmr_scroll_poison5","$bmr_scroll_poison6",
        "$bmr_scroll_boar","$bmr_scroll_neck","$bmr_scroll_greydwarf","$bmr_scroll_greydwarfelite","$bmr_scroll_skeleton","$bmr_scroll_troll",
        "$bmr_scroll_draugr","$bmr_scroll_draugrrange","$bmr_scroll_abomination","$bmr_scroll_wolf","$bmr_scroll_hatchling","$bmr_scroll_ulv",
        "$bmr_scroll_stonegolem","$bmr_scroll_fenringcultist","$bmr_scroll_bat","$bmr_scroll_lox","$bmr_scroll_goblin","$bmr_scroll_goblinarcher",
        "$bmr_scroll_goblinbrute","$bmr_scroll_deathsquito","$bmr_scroll_seeker","$bmr_scroll_seekerbrute","$bmr_scroll_asksvin","$bmr_scroll_charredmelee",
        "$bmr_scroll_bloblava","$bmr_scroll_blob","$bmr_scroll_blobtar","$bmr_scroll_fallenvalkyrie","$bmr_scroll_surtling","$bmr_scroll_wraith",
        "$bmr_scroll_meteor","$bmr_scroll_frostspike","$bmr_scroll_lightningstorm","$bmr_scroll_poisonmist","$bmr_scroll_firewisp","$bmr_scroll_portal",
        "$bmr_scroll_clusterbomb","$bmr_scroll_frostbomb","$bmr_scroll_shield","$bmr_scroll_demister","$bmr_scroll_repair","$bmr_scroll_sailing",
        "$bmr_scroll_woodcutting1","$bmr_scroll_woodcutting2","$bmr_scroll_woodcutting3","$bmr_scroll_woodcutting4","$bmr_scroll_woodcutting5","$bmr_scroll_woodcutting6",
        "$bmr_scroll_comfort1","$bmr_scroll_comfort2","$bmr_scroll_comfort3","$bmr_scroll_comfort4","$bmr_scroll_comfort5","$bmr_scroll_comfort6",
        "$bmr_scroll_cleanse1","$bmr_scroll_cleanse2","$bmr_scroll_cleanse3","$bmr_scroll_cleanse4","$bmr_scroll_cleanse5","$bmr_scroll_cleanse6",
        "$mat_freyjaessence_TW","$arcanescroll_blackforest_TW","$arcanescroll_swamp_TW","$arcanescroll_mountain_TW","$arcanescroll_plains_TW",
        "$arcanescroll_mistlands_TW","$arcanescroll_damagebuff_TW","$arcanescroll_speedbuff_TW","$arcanescroll_jumpbuff_TW","$arcanescroll_slowfallbuff_TW",
        "$item_Essence_Fire","$item_Essence_Frost","$item_Essence_Lightning","$item_Essence_Poison",
        "$mod_epicloot_Magic $mod_epicloot_assets_essence","$mod_epicloot_Rare $mod_epicloot_assets_essence","$mod_epicloot_Epic $mod_epicloot_assets_essence",
        "$mod_epicloot_Legendary $mod_epicloot_assets_essence","$mod_epicloot_Mythic $mod_epicloot_assets_essence","$mod_epicloot_Ancient $mod_epicloot_assets_essence"
    };

    /// <summary>
    /// The token check needs no drop prefab, so an item whose m_dropPrefab is null can still match
    /// by name. A null item or null shared data returns false.
    /// </summary>
    public static bool IsZeroWeightItem(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared != null && (ZeroWeightTokens.Contains(item.m_shared.m_name) || item.m_dropPrefab != null && ZeroWeightPrefabsAllowed.Contains(item.m_dropPrefab.name));
    }

    /// <summary>
    /// The result is lowered to 0 only when the setting is on and the item matches. Otherwise the
    /// original getter's value stands, so turning the setting off restores normal weight for this
    /// path at once.
    /// </summary>
    public static void OverrideMagicWeight(ItemDrop.ItemData __instance, ref float __result)
    {
        if (zeroMagicWeight.Value && IsZeroWeightItem(__instance))
            __result = 0f;
    }

    /// <summary>
    /// Turning the setting off later does not restore these weights, because nothing here writes
    /// the old values back. When the setting is off or ObjectDB is not ready, nothing changes.
    /// </summary>
    public static void ApplyMagicWeightPrefabs()
    {
        if (!zeroMagicWeight.Value || ObjectDB.instance == null)
            return;
        int count = 0;
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            // Prefabs are matched by name only; the token set is not consulted here. An item
            // listed only by its token keeps its prefab weight and depends on OverrideMagicWeight.
            if (prefab == null || !ZeroWeightPrefabsAllowed.Contains(prefab.name))
                continue;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null)
                continue;
            drop.m_itemData.m_shared.m_weight = 0f;
            count++;
        }
        ZeroWeightPrefabs = count;
    }
}
