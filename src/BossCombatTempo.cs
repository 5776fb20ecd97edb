/*
 * Provides opt-in boss tempo phases. A postfix on MonsterAI.Start attaches a BossTempoDriver to
 * eligible bosses while the toggle is on. The driver snapshots the AI's attack interval, circle
 * duration and private intercept time. Every half second of unscaled time, on the owning client
 * and outside attacks, it maps health ratio to phase 0 to 2 and writes values derived from those
 * snapshots. Losing the toggle, eligibility, ownership or life, or disabling the component, writes
 * the snapshots back.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// Disabled by default. When enabled, every owning client uses 60%/30% HP
// thresholds: bounded attack interval/circle/intercept changes on MonsterAI,
// no spawns, restored when the boss no longer qualifies.
public static class BossCombatTempo
{
    public static ConfigEntry<bool> Enabled;
    public static void Install(BaseUnityPlugin plugin, Harmony harmony)
    {
        Enabled = plugin.Config.Bind("Boss Combat", "Enable Boss Tempo Phases", false,
            "Opt-in boss AI tempo phases at 60% and 30% health. No player/pet changes, extra spawns, weapon cooldown edits or save data. All owning clients need the same version and config. Restart after enabling.");
        harmony.Patch(AccessTools.Method(typeof(MonsterAI), "Start"),
            postfix: new HarmonyMethod(typeof(BossCombatTempo), "Attach"));
    }
    public static bool Eligible(Character c)
    {
        // Players, tamed creatures and non-bosses are excluded, and the three listed prefab names
        // are excluded by name.
        if (c == null || c.IsPlayer() || c.IsTamed() || !c.IsBoss()) return false;
        string p = Utils.GetPrefabName(c.gameObject);
        return p != "FrozenKing" && p != "FrozenKing_p2" && p != "FrozenKing_p3";
    }
    private static void Attach(MonsterAI __instance)
    {
        // The toggle is checked only when an AI starts, so enabling it affects AIs started later.
        // Turning it off is picked up by Evaluate, which restores values.
        if (!Enabled.Value) return;
        Character c = __instance.GetComponent<Character>();
        ZNetView v = __instance.GetComponent<ZNetView>();
        // Requiring a valid ZNetView and no existing driver keeps at most one driver per boss.
        if (!Eligible(c) || v == null || !v.IsValid() || __instance.GetComponent<BossTempoDriver>() != null) return;
        __instance.gameObject.AddComponent<BossTempoDriver>().Initialize(__instance, c, v);
    }
    /// <summary>
    /// A ratio at or below 0.30 gives 2, at or below 0.60 gives 1, and above that 0; for example,
    /// 0.45 gives phase 1.
    /// </summary>
    public static int Phase(float ratio) { return ratio <= 0.30f ? 2 : (ratio <= 0.60f ? 1 : 0); }
    /// <summary>
    /// Example: phase 2 at intensity 0.65 gives 1 − 0.24 × 0.65 = 0.844. Phase 0 still shortens the
    /// interval by 4% at full intensity.
    /// </summary>
    public static float IntervalFactor(int phase, float intensity)
    { return 1f - (phase == 2 ? 0.24f : (phase == 1 ? 0.14f : 0.04f)) * intensity; }
    public static float CircleFactor(int phase, float intensity)
    { return 1f - (phase == 2 ? 0.35f : (phase == 1 ? 0.18f : 0f)) * intensity; }
    /// <summary>
    /// Two named prefabs get damped changes (0.65 and 0.8), and every other boss uses full
    /// intensity 1.
    /// </summary>
    public static float Intensity(string prefab)
    { return prefab == "Eikthyr" ? 0.65f : (prefab == "gd_king" ? 0.8f : 1f); }
    /// <summary>
    /// This is null when the field does not exist, and every use checks for null first.
    /// </summary>
    internal static readonly FieldInfo Intercept = AccessTools.Field(typeof(MonsterAI), "m_interceptTime");
}

public sealed class BossTempoDriver : MonoBehaviour
{
    private MonsterAI ai;
    private Character character;
    private ZNetView view;
    private float interval, circle, intercept, nextTick, intensity;
    private bool initialized, applied;
    private int phase = -1;
    public int CurrentPhase { get { return phase; } }
    public void Initialize(MonsterAI a, Character c, ZNetView n)
    {
        ai = a; character = c; view = n;
        // These snapshots are the only source for both scaling and restore, so phase changes never
        // compound on already-scaled values.
        interval = a.m_minAttackInterval; circle = a.m_circleTargetDuration;
        intercept = BossCombatTempo.Intercept == null ? 0f :
            (float)BossCombatTempo.Intercept.GetValue(a);
        intensity = BossCombatTempo.Intensity(Utils.GetPrefabName(a.gameObject));
        initialized = true;
    }
    private void Update()
    {
        // Unscaled time keeps the half-second pace regardless of time scale.
        if (!initialized || Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 0.5f;
        Evaluate();
    }
    public void Evaluate()
    {
        if (!initialized) return;
        if (!BossCombatTempo.Enabled.Value || !BossCombatTempo.Eligible(character) ||
            view == null || !view.IsValid() || !view.IsOwner() || character.IsDead()) { Restore(); return; }
        // Phase changes wait until the current attack has ended.
        if (character.InAttack()) return;
        ApplyPhase(BossCombatTempo.Phase(character.GetHealthPercentage()));
    }
    public void ApplyPhase(int desired)
    {
        if (!initialized || desired < 0 || desired > 2) return;
        // The AI is rewritten only on a phase change, so ticks cost nothing while the phase holds.
        if (applied && phase == desired) return;
        phase = desired; applied = true;
        // Non-positive intervals are kept. Otherwise the result is floored at 0.6 but never
        // exceeds the original: 2.0 at factor 0.76 gives 1.52, and 0.7 gives max(0.6, 0.532) =
        // 0.6.
        ai.m_minAttackInterval = interval <= 0f ? interval :
            Mathf.Min(interval, Mathf.Max(0.6f, interval * BossCombatTempo.IntervalFactor(phase, intensity)));
        ai.m_circleTargetDuration = circle * BossCombatTempo.CircleFactor(phase, intensity);
        // Intercept only grows, by up to 10% per phase, capped at 1.5 but never below the
        // original; 1.0 in phase 2 at full intensity becomes 1.2.
        if (BossCombatTempo.Intercept != null && intercept > 0f)
            BossCombatTempo.Intercept.SetValue(ai, Mathf.Max(intercept,
                Mathf.Min(1.5f, intercept * (1f + 0.10f * phase * intensity))));
    }
    public void Restore()
    {
        // Restore does nothing unless a phase was written. Resetting phase to −1 forces the next
        // ApplyPhase to rewrite, even for phase 0.
        if (!initialized || !applied || ai == null) return;
        ai.m_minAttackInterval = interval; ai.m_circleTargetDuration = circle;
        if (BossCombatTempo.Intercept != null) BossCombatTempo.Intercept.SetValue(ai, intercept);
        applied = false; phase = -1;
    }
    private void OnDisable() { Restore(); }
}
