/*
 * Tests EpicLoot interop: bag and tankard inputs yielding to EpicLoot's prompt or a held Alt,
 * stacking and merging of materials by custom data, and enchanting table drops. Dust builds a Rare
 * dust with one custom data entry, so two dusts differ only where a test sets them apart.
 */
using System;
using System.Linq;
using EpicLoot;
using InventorySlots;
using UnityEngine;
using Xunit;

public class EpicLootTests
{
    public EpicLootTests() { Game.Start(); }

    static ItemDrop.ItemData Dust(string key, string value)
    {
        return new ItemDrop.ItemData { m_shared = { m_name = "$mod_epicloot_Rare $mod_epicloot_assets_dust" }, m_customData = { [key] = value } };
    }

    [Fact]
    public void BagInputsYieldToEpicLootsPromptAndShardSlotPress()
    {
        InventoryGui gui = Host.Wake<InventoryGui>("InventoryGui", g => g.m_visible = true);
        // Each bridge does not yield with only the GUI open, but yields while EpicLoot's prompt is
        // open or LeftAlt is held.
        foreach (Func<bool> yieldUse in new Func<bool>[] { () => TrollingFishing.EpicLootBagCompatibility.ShouldYieldUse, () => UsefulTankards.EpicLootStorageCompatibility.ShouldYieldUse })
        {
            Assert.False(yieldUse());
            InventoryPromptHost.IsOpen = true;
            Assert.True(yieldUse());
            InventoryPromptHost.IsOpen = false;
            Input.Press(KeyCode.LeftAlt);
            Assert.True(yieldUse());
            EngineLoop.Frame();
            Input.Release(KeyCode.LeftAlt);
        }
        UnityEngine.Object.Destroy(gui.gameObject);
    }

    [Fact]
    public void EpicLootMaterialsStackOnlyWithEqualCustomData()
    {
        Assert.True(InventorySlotsPlugin.StackItems(Dust("q", "1"), Dust("q", "1")));
        Assert.False(InventorySlotsPlugin.StackItems(Dust("q", "1"), Dust("q", "2")));
    }

    [Fact]
    public void MergeIdenticalAcceptsOnlyStackableItemsWithEqualCustomData()
    {
        ItemDrop.ItemData empty = Dust("q", "1"), none = Dust("q", "1"), other = Dust("q", "1");
        empty.m_customData.Clear();
        none.m_customData = null;
        other.m_shared = new ItemDrop.SharedData { m_name = "$mod_epicloot_Epic $mod_epicloot_assets_dust" };
        // An empty result means merge and null means refuse: equal data merges, and empty and null
        // custom data count as equal; differing values, keys or names, a MagicItemData entry and a
        // null item are refused.
        Assert.Empty(ModernEpicStackBridge.MergeIdentical(Dust("q", "1"), Dust("q", "1")));
        Assert.Empty(ModernEpicStackBridge.MergeIdentical(empty, none));
        Assert.Null(ModernEpicStackBridge.MergeIdentical(Dust("q", "1"), Dust("q", "2")));
        Assert.Null(ModernEpicStackBridge.MergeIdentical(Dust("q", "1"), Dust("r", "1")));
        Assert.Null(ModernEpicStackBridge.MergeIdentical(empty, Dust("q", "1")));
        Assert.Null(ModernEpicStackBridge.MergeIdentical(other, Dust("q", "1")));
        Assert.Null(ModernEpicStackBridge.MergeIdentical(Dust(MagicItemData.Key, ""), Dust(MagicItemData.Key, "")));
        Assert.Null(ModernEpicStackBridge.MergeIdentical(null, empty));
    }

    [Fact]
    public void EpicLootPieceDropsReadTheCurrentCheatMark()
    {
        ItemDrop ruby = Host.Wake<ItemDrop>("Ruby");
        Piece table = Host.Wake<Piece>("piece_enchanter", p => { p.gameObject.AddComponent<ZNetView>(); p.m_resources = new[] { new Piece.Requirement { m_resItem = ruby } }; });
        ZDO zdo = table.GetComponent<ZNetView>().GetZDO();
        // Upgrade level 2 drops three rubies when the cheat mark is 0 and none while it is 1, so
        // the mark is read when resources drop.
        zdo.Set("EpicLoot_UpgradeLevel", 2);
        zdo.Set(ZDOVars.s_cheated, 1L);
        table.DropResources();
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d => d.name == "Ruby(Clone)");
        zdo.Set(ZDOVars.s_cheated, 0L);
        table.DropResources();
        Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d.name == "Ruby(Clone)"));
    }
}
