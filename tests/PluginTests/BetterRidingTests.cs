/*
 * Tests companion recall, the compendium key help, busy-state blocking, the bonded dragon tracker
 * and the riding skill cheat. The constructor makes a local player with a Swords skill and a tamed
 * wolf. Recalls puts the wolf 50 units away, holds the chord for one frame and reports whether the
 * wolf ended within 5 units of the player.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BetterRiding.Behaviour;
using BetterRiding.Compendium;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class BetterRidingTests
{
    readonly Player player;
    readonly Character pet;

    public BetterRidingTests()
    {
        Game.Start();
        player = Plugins.Creature<Player>("Rider", p => p.gameObject.AddComponent<Skills>().m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Swords }));
        player.SetLocalPlayer();
        pet = Plugins.Creature<Character>("Wolf", c => c.SetTamed(true));
    }

    bool Recalls(KeyCode key, KeyCode held = KeyCode.LeftShift)
    {
        pet.transform.position = new Vector3(50f, 0f, 0f);
        // LeftShift is always held, so held = LeftShift gives a plain Shift chord, and any other
        // held key adds a second modifier.
        foreach (KeyCode k in new[] { KeyCode.LeftShift, held, key }) Input.Press(k);
        EngineLoop.Frame();
        foreach (KeyCode k in new[] { KeyCode.LeftShift, held, key }) Input.Release(k);
        return Vector3.Distance(pet.transform.position, player.transform.position) < 5f;
    }

    [Fact]
    public void CompanionsAreRecalledWithShiftQAndTheHelpShowsTheConfiguredKeys()
    {
        Assert.True(Recalls(KeyCode.Q));
        Assert.False(Recalls(KeyCode.B));
        Assert.Contains("Shift + Q - Call", BetterRidingCompendium.Text);
        Assert.Contains("<color=#7CFC00>U</color> - Flight\n<color=#7CFC00>K</color> - Aim\n<color=#7CFC00>L</color> - Aim mode\nN - Third Attack\nYour Valheim Secondary Attack key", BetterRidingCompendium.Text);
        Plugins.Setting<KeyCode>("Ygg.BetterRiding", "09 - Aiming", "01 - Aim Toggle Key").Value = KeyCode.J;
        // The aim key set to J and then removed from the config leaves the help showing K, while
        // the flight change to G and the third attack change to H both appear.
        Chainloader.PluginInfos["Ygg.BetterRiding"].Instance.Config.Remove(new ConfigDefinition("09 - Aiming", "01 - Aim Toggle Key"));
        Plugins.Setting<KeyCode>("Ygg.BetterRiding", "5 - Mount Controls", "Flight Toggle Key (Keyboard)").Value = KeyCode.G;
        Plugins.Setting<KeyboardShortcut>("Ygg.BetterRiding", "7 - Mount Attacks", "Third Attack Key").Value = new KeyboardShortcut(KeyCode.H);
        Assert.Contains("<color=#7CFC00>G</color> - Flight\n<color=#7CFC00>K</color> - Aim\n<color=#7CFC00>L</color> - Aim mode\nH - Third Attack", BetterRidingCompendium.Text);
    }

    [Fact]
    public void CompanionCommandsWaitWhileThePlayerIsBusy()
    {
        // Each action sets one busy state when passed true and clears it when passed false: dead,
        // placing, riding, or a GUI, map, menu, console, store, text input, chat, text viewer or
        // password dialog open.
        Action<bool>[] busy =
        {
            b => player.SetHealth(b ? 0f : 100f), b => player.m_placeMode = b, b => player.m_riding = b,
            b => Host.Wake<InventoryGui>("InventoryGui").m_visible = b, b => Host.Wake<Minimap>("Minimap").m_open = b,
            b => Host.Wake<Menu>("Menu").m_visible = b, b => Console.instance.m_visible = b,
            b => Host.Wake<StoreGui>("StoreGui").m_visible = b, b => Host.Wake<TextInput>("TextInput").m_visible = b,
            b => Host.Wake<Chat>("Chat").m_focused = b, b => Host.Wake<TextViewer>("TextViewer").m_visible = b,
            b => ZNet.instance.m_passwordDialogOpen = b
        };
        foreach (Action<bool> state in busy)
        {
            state(true);
            Assert.False(Recalls(KeyCode.Q));
            state(false);
        }
        // An extra Control or right Alt blocks the recall, and with nothing busy plain Shift+Q
        // works again.
        Assert.False(Recalls(KeyCode.Q, KeyCode.LeftControl));
        Assert.False(Recalls(KeyCode.Q, KeyCode.RightAlt));
        Assert.True(Recalls(KeyCode.Q));
    }

    [Fact]
    public void TheDragonTrackerTakesActiveSavedCharactersInInstanceOrder()
    {
        Character second = null;
        Character first = Host.Wake<Character>("Dragon_Fire", c => { c.SetTamed(true); second = Host.Wake<Character>("Dragon_Frost", d => d.SetTamed(true)); });
        Character hidden = Host.Wake<Character>("Dragon_Hidden", c => c.SetTamed(true)), temporary = Host.Wake<Character>("Dragon_Temp", c => { c.SetTamed(true); c.hideFlags = HideFlags.DontSave; });
        Character[] mine = { first, second, hidden, temporary, Host.Wake<Character>("Dragon_Wild") };
        hidden.gameObject.SetActive(false);
        EngineLoop.Frames(5);
        // With the optimization on, only the active, saved, tamed dragons are listed in creation
        // order; the inactive, DontSave and untamed ones are left out.
        Assert.Equal(new[] { first, second }, BondedDragonMapTracker.Dragons.Where(mine.Contains));
        ConfigEntry<bool> optimized = Plugins.Setting<bool>("local.profile.periodicstutterfix", "Optimizations", "Enable Better Riding Optimization");
        // After five frames with the optimization off, the DontSave dragon is listed too, and it
        // stays listed once the setting is back on.
        optimized.Value = false;
        EngineLoop.Frames(5);
        optimized.Value = true;
        Assert.Equal(new[] { first, second, temporary }, BondedDragonMapTracker.Dragons.Where(mine.Contains));
        foreach (Character c in mine) UnityEngine.Object.Destroy(c.gameObject);
    }

    [Fact]
    public void TheCheatRaisesTheRidingSkillWithMessageAndConsoleLine()
    {
        Skills skills = player.GetComponent<Skills>();
        // Riding names match in any case, and the level is clamped: +150 stops at 100, -20 then
        // gives 80, and -500 stops at 0.
        skills.CheatRaiseSkill("riding", 150f);
        skills.CheatRaiseSkill("Riding", -20f);
        Assert.Equal(new[] { "Skill increased Riding: 100", "Skill increased Riding: 80" }, MessageHud.instance.m_messages.TakeLast(2));
        skills.CheatRaiseSkill("riding", -500f);
        Assert.Equal("Skill Riding = 0", Console.instance.m_chatBuffer.Last());
        // Swords still goes through the normal cheat path, and RaiseRidingSkillModern is the only
        // prefix on CheatRaiseSkill.
        skills.CheatRaiseSkill("Swords", 5f);
        Assert.Equal("Skill Swords = 5", Console.instance.m_chatBuffer.Last());
        Assert.Equal(new[] { "RaiseRidingSkillModern" }, Harmony.GetPatchInfo(AccessTools.Method(typeof(Skills), "CheatRaiseSkill")).Prefixes.Select(p => p.PatchMethod.Name));
    }
}
