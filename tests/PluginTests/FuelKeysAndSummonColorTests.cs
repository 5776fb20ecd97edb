/*
 * Checks two behaviours of the mods in the one started game. AutomaticFuel's two toggle hotkeys
 * are held at F9 and F10 even though the config file written by Game.Start sets Home and End, and
 * they take the file's keys only while the profile's restore setting is off.
 * SummonHelper.ChangeColor tints a plain Troll grey but leaves the BMR_Summon_Troll material
 * white.
 */
using AutomaticFuel;
using BepInEx.Bootstrap;
using MagicRevamp.Functions;
using UnityEngine;
using Xunit;

public class FuelKeysAndSummonColorTests
{
    public FuelKeysAndSummonColorTests() { Game.Start(); }

    [Fact]
    public void AutomaticFuelHotkeysStayF9AndF10UnlessTurnedOff()
    {
        var fuel = (AutomaticFuelPlugin)Chainloader.PluginInfos["TastyChickenLegs.AutomaticFuel"].Instance;
        var station = Plugins.Setting<KeyCode>("TastyChickenLegs.AutomaticFuel", "Base Settings", "StationToggleKey");
        var global = Plugins.Setting<KeyCode>("TastyChickenLegs.AutomaticFuel", "Base Settings", "Mod ToggleKey");
        var restore = Plugins.Setting<bool>("local.profile.compatibilityfix", "Controls", "Restore Automatic Fuel Hotkeys");
        // The file asks for Home and End, so F9 and F10 here show the keys are replaced at startup
        // and again on each ReadConfigValues.
        Assert.Equal(new[] { KeyCode.F9, KeyCode.F10 }, new[] { station.Value, global.Value });
        fuel.ReadConfigValues();
        Assert.Equal(new[] { KeyCode.F9, KeyCode.F10 }, new[] { station.Value, global.Value });
        // With restore off, ReadConfigValues keeps the file's Home and End. Restore is switched
        // back before the assertion so that a failure doesn't leave it off for later cases.
        restore.Value = false;
        fuel.ReadConfigValues();
        restore.Value = true;
        Assert.Equal(new[] { KeyCode.Home, KeyCode.End }, new[] { station.Value, global.Value });
        // Reading again with restore on puts F9 and F10 back. Plugins.Start runs only once per
        // process, so every later case sees these values.
        fuel.ReadConfigValues();
    }

    [Fact]
    public void SummonsKeepTheirColour()
    {
        foreach (string name in new[] { "BMR_Summon_Troll", "Troll" })
        {
            var creature = new GameObject(name);
            // A null shader is enough, because only the material's color is compared.
            var material = new Material((Shader)null);
            creature.AddComponent<Renderer>().sharedMaterial = material;
            SummonHelper.ChangeColor(creature, Color.grey);
            // Only the plain Troll takes the grey. The summon's material keeps Material's default
            // white.
            Assert.Equal(name == "Troll" ? Color.grey : Color.white, material.color);
        }
    }
}
