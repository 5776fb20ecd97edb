/*
 * Tests how explorer backpacks are resized on load, open, upgrade and crafting, and how their item
 * cells are replanned. Bag saves a bag built through BackpackUpgradeRepair.Container, and Layout
 * renders the bag's size and item cells as text. The stone prefab is added to ObjectDB on every
 * build so saved stones can be read back.
 */
using Backpacks;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class BackpackTests
{
    public BackpackTests() { Game.Start(); }

    static readonly GameObject explorer = Host.Prefab("bp_explorer", typeof(ItemDrop)), stone = Host.Prefab("Stone", typeof(ItemDrop));

    /// <summary>An explorer bag of that quality saved at w x h with stones in the given cells.</summary>
    static ItemContainer Bag(int quality, int w, int h, params int[] cells)
    {
        ObjectDB.instance.m_items.Add(stone);
        var bag = (ItemContainer)BackpackUpgradeRepair.Container(new ItemDrop.ItemData { m_quality = quality, m_dropPrefab = explorer });
        bag.Inventory = new Inventory("", null, w, h);
        // cells holds x,y pairs, so Bag(1, 8, 2, 0, 0, 7, 1) saves an 8x2 bag with stones at (0,0)
        // and (7,1).
        for (int i = 0; i < cells.Length; i += 2) bag.Inventory.GetAllItems().Add(new ItemDrop.ItemData { m_dropPrefab = stone, m_gridPos = new Vector2i(cells[i], cells[i + 1]) });
        bag.Save();
        return bag;
    }

    static string Layout(ItemContainer bag)
    {
        string text = bag.Inventory.GetWidth() + "x" + bag.Inventory.GetHeight();
        foreach (ItemDrop.ItemData item in bag.Inventory.GetAllItems()) text += " " + item.m_gridPos;
        return text;
    }

    [Fact]
    public void ExplorerBagsGrowToTheirDefaultSizeKeepingTheirItems()
    {
        ItemContainer bag = Bag(1, 8, 2, 0, 0, 7, 1);
        // Load grows the 8x2 bag to the 6x3 default and moves the stone from (7,1), now outside,
        // to the free cell (1,0); an 8x4 bag already larger than the default keeps its size.
        bag.Load();
        Assert.Equal("6x3 0,0 1,0", Layout(bag));
        bag = Bag(1, 8, 4, 7, 3);
        bag.Load();
        Assert.Equal("8x4 7,3", Layout(bag));
        bag = Bag(1, 4, 2, 3, 1);
        bag.Open();
        Assert.Equal("6x3 3,1", Layout(bag));
        // Quality 2 through Upgraded gives 6x4, and crafting the bag as the upgrade item through
        // DoCrafting gives 6x5.
        bag.Item.m_quality = 2;
        bag.Upgraded();
        Assert.Equal("6x4 3,1", Layout(bag));

        Player player = Plugins.Creature<Player>("Crafter");
        player.GetInventory().AddItem(bag.Item);
        var gui = Host.Wake<InventoryGui>("InventoryGui");
        Traverse.Create(gui).Field("m_craftRecipe").SetValue(new Recipe());
        Traverse.Create(gui).Field("m_craftUpgradeItem").SetValue(bag.Item);
        gui.DoCrafting(player);
        Assert.Equal("6x5 3,1", Layout(bag));

        var extra = Plugins.Setting<int>("local.profile.compatibilityfix", "Backpacks", "Extra Weight Reduction Per Upgrade");
        // An extra reduction of 10 per upgrade lowers this bag's weight factor from 0.5 to 0.3.
        extra.Value = 10;
        Assert.Equal(0.3f, bag.WeightFactor(), 4);
        extra.Value = 0;
        Assert.Equal(0.5f, bag.WeightFactor(), 4);

        bag = Bag(1, 4, 2, 3, 1);
        string saved = bag.Value;
        // With the stone's custom data set to null, the upgrade leaves both the 4x2 layout and the
        // saved value unchanged.
        bag.Inventory.GetAllItems()[0].m_customData = null;
        bag.Upgraded();
        Assert.Equal("4x2 3,1", Layout(bag));
        Assert.Equal(saved, bag.Value);
    }

    [Fact]
    public void PlanPositionsKeepsFirstInBoundsCellsAndFillsFreeOnes()
    {
        ItemDrop.ItemData At(int x, int y) { return new ItemDrop.ItemData { m_gridPos = new Vector2i(x, y) }; }
        ItemDrop.ItemData a = At(0, 0);
        Vector2i[] plan;
        // In a 2x2 grid, the first item keeps (0,0), the duplicate (0,0) and the out-of-bounds
        // (5,0) take the free cells (1,0) and (0,1), and (1,1) stays.
        Assert.True(BackpackUpgradeRepair.PlanPositions(new[] { a, At(0, 0), At(5, 0), At(1, 1) }, 2, 2, out plan));
        Assert.Equal(new[] { new Vector2i(0, 0), new Vector2i(1, 0), new Vector2i(0, 1), new Vector2i(1, 1) }, plan);
        // Planning fails for width 0, width 9, height 129, more items than cells, a null item or
        // the same item twice, and the plan is then null.
        Assert.False(BackpackUpgradeRepair.PlanPositions(new[] { a }, 0, 1, out plan));
        Assert.False(BackpackUpgradeRepair.PlanPositions(new[] { a }, 9, 1, out plan));
        Assert.False(BackpackUpgradeRepair.PlanPositions(new[] { a }, 1, 129, out plan));
        Assert.False(BackpackUpgradeRepair.PlanPositions(new[] { a, At(1, 0) }, 1, 1, out plan));
        Assert.False(BackpackUpgradeRepair.PlanPositions(new[] { a, null }, 2, 1, out plan));
        Assert.False(BackpackUpgradeRepair.PlanPositions(new[] { a, a }, 2, 1, out plan));
        Assert.Null(plan);
    }
}
