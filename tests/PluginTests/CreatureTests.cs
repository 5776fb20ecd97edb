/*
 * Tests Bestiary canid breeding, elemental dragon volumes, and the boss tempo driver with its
 * phase and factor rules. Canid spawns with Tameable Canids set as asked, lets one frame pass,
 * then restores the setting and tames the creature, so tameability depends only on the value at
 * spawn.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

public class CreatureTests
{
    public CreatureTests() { Game.Start(); }

    static Procreation Canid(string prefab, bool tameable)
    {
        var setting = Plugins.Setting<bool>("radamanto.Bestiary", "Taming", "Tameable Canids");
        setting.Value = tameable;
        var creature = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab)).GetComponent<Procreation>();
        EngineLoop.Frame();
        setting.Value = true;
        creature.GetComponent<Character>().SetTamed(true);
        return creature;
    }

    [Fact]
    public void BestiaryCanidsBreedOnlyWithATameable()
    {
        // A fox spawned tameable gains a love point when fed; a wolf spawned untameable gains none
        // and cannot breed, but one spawned tameable is ready after one feeding.
        Procreation fox = Canid("Bestiary_Fox", true), wolf = Canid("Bestiary_GrayWolf", false);
        fox.GetComponent<Tameable>().OnConsumedItem();
        EngineLoop.Frame(10f);
        Assert.Equal(1, fox.GetComponent<ZNetView>().GetZDO().GetInt("lovePoints", 0));
        Assert.Equal(0, wolf.GetComponent<ZNetView>().GetZDO().GetInt("lovePoints", 0));
        Assert.False(wolf.ReadyForProcreation());
        Procreation ready = Canid("Bestiary_GrayWolf", true);
        ready.GetComponent<Tameable>().OnConsumedItem();
        Assert.True(ready.ReadyForProcreation());
    }

    [Fact]
    public void DragonSoundsFollowTheMultiplierWithoutCompounding()
    {
        var multiplier = Plugins.Setting<float>("local.profile.compatibilityfix", "Audio", "Elemental Dragons Volume Multiplier");
        GameObject dragon = ZNetScene.instance.GetPrefab("FireDragon");
        ZSFX sfx = dragon.GetComponent<ZSFX>(), roar = ZNetScene.instance.GetPrefab("sfx_FireDragon_Roar").GetComponent<ZSFX>();
        float[] Volumes() { return new[] { sfx.m_minVol, sfx.m_maxVol, dragon.GetComponent<AudioSource>().volume, dragon.transform.GetChild(0).GetComponent<AudioSource>().volume, roar.m_maxVol }; }
        // At multiplier 0.5 the ZSFX, child source and roar are half their values at 1 while the
        // root source stays 1; rewaking the scene at 0.5 does not halve them again.
        Assert.Equal(new[] { 0.375f, 0.5f, 1f, 0.25f, 0.5f }, Volumes());
        multiplier.Value = 1f;
        Assert.Equal(new[] { 0.75f, 1f, 1f, 0.5f, 1f }, Volumes());
        multiplier.Value = 0.5f;
        Plugins.WakeScene();
        Assert.Equal(new[] { 0.375f, 0.5f, 1f, 0.25f, 0.5f }, Volumes());
    }

    [Fact]
    public void BossTempoFollowsHealthPhasesWhileTheBossQualifies()
    {
        Character Boss(string name) { return Plugins.Creature<Character>(name, c => { c.m_boss = true; c.gameObject.AddComponent<MonsterAI>(); }); }
        Character boss = Boss("Bonemass"), king = Boss("FrozenKing");
        var ai = boss.GetComponent<MonsterAI>();
        string Tempo() { return ai.m_minAttackInterval.ToString("0.00") + " " + ai.m_circleTargetDuration.ToString("0.00") + " " + Traverse.Create(ai).Field<float>("m_interceptTime").Value.ToString("0.00"); }
        boss.SetHealth(50f);
        EngineLoop.Frames(2, 0.6f);
        // FrozenKing gets no BossTempoDriver, while Bonemass at half health changes tempo after
        // two 0.6-second frames.
        Assert.Null(king.GetComponent<BossTempoDriver>());
        Assert.Equal("1.72 4.10 1.10", Tempo());
        boss.SetHealth(20f);
        // The tempo is held during an attack and moves to the low-health values once it ends;
        // taming restores 2.00 5.00 1.00.
        boss.m_inAttack = true;
        EngineLoop.Frame(0.6f);
        Assert.Equal("1.72 4.10 1.10", Tempo());
        boss.m_inAttack = false;
        EngineLoop.Frame(0.6f);
        Assert.Equal("1.52 3.25 1.20", Tempo());
        boss.SetTamed(true);
        EngineLoop.Frame(0.6f);
        Assert.Equal("2.00 5.00 1.00", Tempo());

        // A boss spawned while the feature is off gets no driver, even after it is turned back on.
        BossCombatTempo.Enabled.Value = false;
        Character off = Boss("Moder");
        EngineLoop.Frame();
        BossCombatTempo.Enabled.Value = true;
        Assert.Null(off.GetComponent<BossTempoDriver>());
    }

    [Fact]
    public void BossTempoPhaseAndFactorRules()
    {
        // Phase is 2 at 30% health or less, 1 up to 60%, and 0 above.
        Assert.Equal(new[] { 2, 1, 1, 0 }, new[] { BossCombatTempo.Phase(0.3f), BossCombatTempo.Phase(0.31f), BossCombatTempo.Phase(0.6f), BossCombatTempo.Phase(0.61f) });
        Assert.Equal(0.844f, BossCombatTempo.IntervalFactor(2, 0.65f), 4);
        Assert.Equal(0.86f, BossCombatTempo.IntervalFactor(1, 1f), 4);
        Assert.Equal(0.96f, BossCombatTempo.IntervalFactor(0, 1f), 4);
        Assert.Equal(new[] { 0.65f, 0.82f, 1f }, new[] { BossCombatTempo.CircleFactor(2, 1f), BossCombatTempo.CircleFactor(1, 1f), BossCombatTempo.CircleFactor(0, 1f) });
        Assert.Equal(new[] { 0.65f, 0.8f, 1f }, new[] { BossCombatTempo.Intensity("Eikthyr"), BossCombatTempo.Intensity("gd_king"), BossCombatTempo.Intensity("Bonemass") });
    }
}
