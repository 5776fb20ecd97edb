/*
 * Checks map pins and location icons drawn by the loaded map mods. With BetterMap's own creature
 * pins off, the profile's Show Only Wild Dragons setting pins the wild dragon but not the boar.
 * That pin moves only once a further 0.2 s has passed, and changing the settings removes it and
 * brings the boar's pin back. Three trader camps and a runestone are registered, and only the
 * camps get icons, and only while the process is the server.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class MapPinTests
{
    public MapPinTests() { Game.Start(); }

    /// <summary>
    /// Finds a pin by name and returns null when no pin has it.
    /// </summary>
    static Minimap.PinData Pin(string name) { return Minimap.instance.m_pins.Find(p => p.m_name == name); }

    [Fact]
    public void OnlyWildDragonsArePinnedAtMostEveryFifthOfASecond()
    {
        var own = Plugins.Setting<bool>("xtav1m.BetterMap", "Pins", "Show Creatures");
        var dragonsOnly = Plugins.Setting<bool>("local.profile.compatibilityfix", "Map", "Show Only Wild Dragons");
        own.Value = false;
        Character dragon = Plugins.Creature<Character>("Dragon_Frost_Wild", c => c.m_name = "frost"), boar = Plugins.Creature<Character>("Boar", c => c.m_name = "boar");
        EngineLoop.Frame(0.25f);
        Assert.Null(Pin("boar"));
        dragon.transform.position = new Vector3(5f, 0f, 5f);
        // The pin was made in the 0.25 s frame at the origin. Only 0.05 s later it still shows the
        // origin, and after another 0.2 s it follows the dragon.
        EngineLoop.Frame(0.05f);
        Assert.Equal(Vector3.zero, Pin("frost").m_pos);
        EngineLoop.Frame(0.2f);
        Assert.Equal(dragon.transform.position, Pin("frost").m_pos);

        dragonsOnly.Value = false;
        EngineLoop.Frame();
        Assert.Null(Pin("frost"));
        own.Value = true;
        EngineLoop.Frame();
        Assert.NotNull(Pin("boar"));
        // The settings are set back and both creatures destroyed so the shared world is as before
        // for later cases.
        dragonsOnly.Value = true;
        Object.Destroy(dragon.gameObject);
        Object.Destroy(boar.gameObject);
    }

    [Fact]
    public void TraderCampsGetIconsOnTheServerOnly()
    {
        string[] names = { "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp", "Runestone" };
        for (int i = 0; i < 4; i++) ZoneSystem.instance.RegisterLocation(new ZoneSystem.ZoneLocation { m_prefabName = names[i] }, new Vector3(5000f + 100f * i, 0f, 0f), true);
        var icons = new Dictionary<Vector3, string>();
        ZoneSystem.instance.GetLocationIcons(icons);
        for (int i = 0; i < 4; i++) Assert.Equal(i < 3 ? names[i] : null, icons.GetValueOrDefault(new Vector3(5000f + 100f * i, 0f, 0f)));

        // The current world is read so that switching to client and back keeps the same world.
        var world = (World)AccessTools.Field(typeof(ZNet), "m_world").GetValue(null);
        icons.Clear();
        ZNet.SetServer(false, world);
        ZoneSystem.instance.GetLocationIcons(icons);
        ZNet.SetServer(true, world);
        // As a client, the vendor camp gets no icon.
        Assert.DoesNotContain("Vendor_BlackForest", icons.Values);
    }
}
