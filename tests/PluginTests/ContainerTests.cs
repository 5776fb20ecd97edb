/*
 * Tests that the InventorySlots and AzuCraftyBoxes container ranges follow the workbench range,
 * that CollectionChest fills only a free chest the local peer owns, and that the AzuCraftyBoxes
 * and TouchGrass config reloads do not write back. Extension builds a station extension piece tied
 * to a given station, and Max reads a float setting's upper bound.
 */
using System;
using System.IO;
using AzuCraftyBoxes;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CollectionChest;
using TouchGrass;
using UnityEngine;
using Xunit;

public class ContainerTests
{
    public ContainerTests() { Game.Start(); }

    static GameObject Extension(string piece, CraftingStation station)
    {
        GameObject go = Host.Prefab("extension", typeof(StationExtension), typeof(Piece));
        go.GetComponent<StationExtension>().m_craftingStation = station;
        go.GetComponent<Piece>().m_name = piece;
        return go;
    }

    static float Max(ConfigEntry<float> entry) { return ((AcceptableValueRange<float>)entry.Description.AcceptableValues).MaxValue; }

    [Fact]
    public void ContainerRangesFollowTheWorkbenchRange()
    {
        ConfigEntry<float> slots = Plugins.Setting<float>("sighsorry.InventorySlots", "1 - General", "Area Quick Stack Range");
        ConfigEntry<float> crafty = Plugins.Setting<float>("Azumatt.AzuCraftyBoxes", "2 - CraftyBoxes", "Container Range");
        // Both ranges default to 72, with upper bounds of 200 for InventorySlots and 100 for
        // AzuCraftyBoxes.
        Assert.Equal(new[] { 72f, 72f, 200f, 100f }, new[] { slots.Value, crafty.Value, Max(slots), Max(crafty) });
        GameObject workbench = Host.Prefab("piece_workbench", typeof(CraftingStation));
        CraftingStation station = workbench.GetComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        CraftingStation forge = new GameObject("forge").AddComponent<CraftingStation>();
        forge.m_name = "$piece_forge";
        // The workbench gets two tanning racks and an adze, the bellows belongs to the forge, and
        // after the scene wakes both ranges drop to 56.
        Plugins.WakeScene(workbench, Extension("$tanningrack", station), Extension("$tanningrack", station), Extension("$adze", station), Extension("$bellows", forge));
        Assert.Equal(new[] { 56f, 56f }, new[] { slots.Value, crafty.Value });
    }

    [Fact]
    public void CollectionChestCollectsOnlyIntoAnOwnedFreeChest()
    {
        var spot = new Vector3(500f, 0f, 500f);
        Container chest = Host.Wake<Container>("piece_chest_wood", c => { c.transform.position = spot; c.gameObject.AddComponent<ZNetView>(); c.gameObject.AddComponent<Collector>(); });
        ItemDrop stone = Host.Wake<ItemDrop>("Stone", i => i.transform.position = spot);
        Collector collector = chest.GetComponent<Collector>();
        ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
        // Collection is blocked while the chest is in use, while peer 5 owns its ZDO and while an
        // unexpired InventorySlots lease is set; only after the expiry is set to 0 does the stone
        // move into the chest.
        chest.SetInUse(true);
        collector.Collect();
        chest.SetInUse(false);
        zdo.SetOwner(5L);
        collector.Collect();
        zdo.SetOwner(ZNet.GetUID());
        zdo.Set("InventorySlots_AreaLeaseTokenV1", 9L);
        zdo.Set("InventorySlots_AreaLeaseExpiryV1", ZNet.instance.GetTime().AddSeconds(8).Ticks);
        collector.Collect();
        Assert.True(stone);
        zdo.Set("InventorySlots_AreaLeaseExpiryV1", 0L);
        collector.Collect();
        Assert.False(stone);
        Assert.Single(chest.GetInventory().GetAllItems());
    }

    [Fact]
    public void ConfigFileReloadDoesNotSaveAgain()
    {
        var crafty = (AzuCraftyBoxesPlugin)Chainloader.PluginInfos["Azumatt.AzuCraftyBoxes"].Instance;
        var grass = (TouchGrassPlugin)Chainloader.PluginInfos["sighsorry.TouchGrass"].Instance;
        foreach (var (config, save, reload) in new (ConfigFile, Action<bool>, FileSystemEventHandler)[] { (crafty.Config, crafty.SaveWithRespectToConfigSet, crafty.ReadConfigValues), (grass.Config, grass.PersistConfig, grass.ReadConfigValues) })
        {
            // The edit made on disk survives the reload handler, and only the next explicit save
            // rewrites the file without it.
            save(false);
            File.AppendAllText(config.ConfigFilePath, "# edited\n");
            reload(null, null);
            Assert.Contains("# edited", File.ReadAllText(config.ConfigFilePath));
            save(false);
            Assert.DoesNotContain("# edited", File.ReadAllText(config.ConfigFilePath));
        }
    }
}
