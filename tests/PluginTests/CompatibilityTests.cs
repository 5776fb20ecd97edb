/*
 * Tests scoped fixes for harvest and plant timers, FarmHeim cycles, cart inventories, ObjectDB
 * readiness for recipe tweaks, terrain tool descriptions, build dust effects, late-loaded dungeon
 * packs, Reforged upgrade checks and creature shader repair. Idle returns a component from a
 * freshly built prefab. Tests that swap ZNetScene.instance put the original back before returning.
 */
using System;
using System.Linq;
using HarmonyLib;
using More_World_Locations_AIO.Dungeons.Packs;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class CompatibilityTests
{
    public CompatibilityTests() { Game.Start(); }

    static T Idle<T>(string name) where T : Component { return Host.Prefab(name, typeof(T)).GetComponent<T>(); }

    [Fact]
    public void HarvestsAndPlantsTakeTheConfiguredMinutes()
    {
        ZNetScene scene = Object.FindObjectsOfType<ZNetScene>()[0];
        Func<string, Pickable> grow = name => Object.Instantiate(scene.GetPrefab(name)).GetComponent<Pickable>();
        Pickable fruit = grow("RaspberryBush"), harvest = grow("Pickable_Dandelion"), branch = grow("Pickable_Branch");
        Pickable other = Host.Wake<Pickable>("Pickable_Mushroom", p => p.m_respawnTimeMinutes = 200f);
        // The raspberry bush and dandelion take the configured 30 minutes, the branch gets 240,
        // and a mushroom outside these prefabs keeps its 200.
        Assert.Equal(new[] { 30f, 30f, 240f, 200f }, new[] { fruit, harvest, branch, other }.Select(p => p.m_respawnTimeMinutes));
        Assert.True(fruit.IsInvoking("UpdateRespawn") && harvest.IsInvoking("UpdateRespawn"));
        // Plants get the same 30 minutes as a grow time in seconds: 30 x 60 = 1800.
        Assert.Equal(1800f, Object.Instantiate(scene.GetPrefab("sapling_dandelion")).GetComponent<Plant>().m_growTime);
        Assert.Contains("Harvest intervals set to 30 minutes: 2 renewable harvest prefabs, 1 plants.", Plugins.Log);
    }

    [Fact]
    public void FarmHeimCyclesLastTheConfiguredMinutes()
    {
        var farm = Host.Wake<FarmHeim.FarmPlantSystem>("FH_Plant", f => f.gameObject.AddComponent<ZNetView>());
        // Only a plant with a network view gets the 1800-second cycle; one without reports 0.
        Assert.Equal(1800f, farm.SortearDuracaoDoCiclo(true));
        Assert.Equal(1800d, farm.ObterDuracaoAtualDoCiclo());
        Assert.Equal(0d, Host.Wake<FarmHeim.FarmPlantSystem>("FH_Plant").ObterDuracaoAtualDoCiclo());
    }

    [Fact]
    public void CartsWithoutNetworkViewKeepTheirInventory()
    {
        // A cart with a network view gets 6 columns, and one without keeps 4.
        Assert.Equal(6, Host.Wake<Container>("Cart", c => c.gameObject.AddComponent<ZNetView>()).GetInventory().GetWidth());
        Assert.Equal(4, Host.Wake<Container>("Cart").GetInventory().GetWidth());
    }

    [Fact]
    public void DatabaseTweaksWaitForAReadyDatabase()
    {
        ItemDrop arrow = Host.Wake<ItemDrop>("ArrowWood"), wood = Host.Wake<ItemDrop>("Wood");
        // ready holds a registered item and 101 recipes, early only one recipe; the arrow amount
        // becomes 20 in ready and stays 1 in early.
        ObjectDB ready = Host.Wake<ObjectDB>("_ObjectDB", db => { db.m_items.Add(wood.gameObject); for (int i = 0; i < 101; i++) db.m_recipes.Add(new Recipe { m_item = arrow }); });
        ObjectDB early = Host.Wake<ObjectDB>("_ObjectDB", db => db.m_recipes.Add(new Recipe { m_item = arrow }));
        Assert.Equal(20, ready.m_recipes[0].m_amount);
        Assert.Equal(1, early.m_recipes[0].m_amount);
        Assert.Contains("ValheimBB", ValheimBB.Compendium.Instance.Entries);
        ZNetScene scene = ZNetScene.instance;
        // Apply runs on ready with an idle scene as ZNetScene.instance, then on early with the
        // real scene; neither recipe list grows.
        ZNetScene.instance = Idle<ZNetScene>("_NetScene");
        DowngradeableIdols.Plugin.Apply(ready);
        ZNetScene.instance = scene;
        DowngradeableIdols.Plugin.Apply(early);
        Assert.Equal(new[] { 101, 1 }, new[] { ready.m_recipes.Count, early.m_recipes.Count });
        Assert.Single(Object.FindObjectsOfType<ObjectDB>()[0].m_recipes, r => r.m_item != null && r.m_item.name == "LesserIdol");
    }

    [Fact]
    public void TerrainDescriptionsGoThroughJotunn()
    {
        // A present prefab gets its description through Jotunn's PrefabManager; an absent one is
        // only logged.
        TerrainTools.TerrainToolsPlugin.SetDescription("TT_RaiseTerrain", "Raises the ground");
        TerrainTools.TerrainToolsPlugin.SetDescription("TT_Absent", "None");
        Assert.Equal("Raises the ground", Jotunn.Managers.PrefabManager.Instance.GetPrefab("TT_RaiseTerrain").GetComponent<Piece>().m_description);
        Assert.Contains("Terrain description target genuinely absent: TT_Absent", Plugins.Log);
    }

    [Fact]
    public void NoBuildDustLeavesNoMissingEffect()
    {
        Piece piece = Idle<Piece>("piece_wall");
        WearNTear wear = piece.gameObject.AddComponent<WearNTear>();
        Func<string, EffectList.EffectData> effect = name => new EffectList.EffectData { m_prefab = new GameObject(name) };
        // Null entries, entries without a prefab and vfx_dust are stripped from the place effects,
        // leaving sfx_build, and a destroyed list holding only null ends empty.
        piece.m_placeEffect.m_effectPrefabs = new[] { null, new EffectList.EffectData(), effect("vfx_dust"), effect("sfx_build") };
        wear.m_destroyedEffect.m_effectPrefabs = new EffectList.EffectData[] { null };
        ZNetScene scene = Idle<ZNetScene>("_NetScene");
        scene.m_prefabs.Add(piece.gameObject);
        NoBuildDust.ZNetSceneAwakePatch.Postfix(scene);
        Assert.Equal("sfx_build", Assert.Single(piece.m_placeEffect.m_effectPrefabs).m_prefab.name);
        Assert.Empty(wear.m_destroyedEffect.m_effectPrefabs);
    }

    [Fact]
    public void UndergroundRuinsGainOnePuzzleStandFromAnAssemblyLoadedAfterStart()
    {
        // The compatibility is not installed at start, only once the dungeon pack assembly
        // registers a pack.
        Assert.DoesNotContain("compatibility for More_World_Locations_AIO", Plugins.Log);
        Func<string[]> register = () =>
        {
            var ruins = new DungeonPackDefinition { Name = "UndergroundRuins", CustomPrefabs = new[] { new CustomPrefabDefinition { Name = "0_PuzzleStand", BasePrefab = "stand" } } };
            DungeonPackRegistrar.Register(ruins);
            // Registering the same pack twice still adds only one 8_PuzzleStand copy of the stand.
            DungeonPackRegistrar.Register(ruins);
            return ruins.CustomPrefabs.Select(p => p.Name + " " + p.BasePrefab).ToArray();
        };
        Assert.Equal(new[] { "0_PuzzleStand stand", "8_PuzzleStand stand" }, register());
        Assert.Contains("Installed scoped compatibility for More_World_Locations_AIO", Plugins.Log);
    }

    [Fact]
    public void ReforgedUpgradesNeedAnUpgradeRecipeTheItemAndItsRequirements()
    {
        Player player = Plugins.Creature<Player>("Player", p => p.m_currentStation = Host.Wake<CraftingStation>("forge", s => s.m_upgrader = true));
        InventoryGui gui = Host.Wake<InventoryGui>("InventoryGui");
        ItemDrop iron = Host.Wake<ItemDrop>("Iron", i => i.m_itemData.m_shared.m_name = "$iron");
        var sword = new ItemDrop.ItemData();
        var upgrade = new Recipe { m_item = iron, m_resources = new[] { new Piece.Requirement { m_resItem = iron, m_upgraderResource = true } } };
        // Sets the recipe and upgrade item on the GUI, crafts at the upgrader forge, and reports
        // whether the sword's quality rose.
        Func<Recipe, bool> upgraded = recipe =>
        {
            int quality = sword.m_quality;
            AccessTools.Field(typeof(InventoryGui), "m_craftRecipe").SetValue(gui, recipe);
            AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem").SetValue(gui, sword);
            gui.DoCrafting(player);
            return sword.m_quality > quality;
        };
        ItemDrop.ItemData bars = iron.m_itemData.Clone();
        bars.m_stack = 10;
        player.GetInventory().AddItem(bars);
        // Upgrades are refused without the sword, for a recipe without resources, for a
        // require-only-one recipe and once the iron is gone; no-cost mode allows one until the
        // player ZDO is marked cheated.
        Assert.False(upgraded(upgrade));
        player.GetInventory().AddItem(sword);
        Assert.False(upgraded(new Recipe { m_item = iron }));
        upgrade.m_requireOnlyOneIngredient = true;
        Assert.False(upgraded(upgrade));
        upgrade.m_requireOnlyOneIngredient = false;
        Assert.True(upgraded(upgrade));
        player.GetInventory().RemoveItem("$iron", 10);
        Assert.False(upgraded(upgrade));
        player.m_noPlacementCost = true;
        Assert.True(upgraded(upgrade));
        player.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_cheated, 1L);
        Assert.False(upgraded(upgrade));
    }

    [Fact]
    public void UnsupportedCreatureShadersTakeBoarsAfterSceneAwake()
    {
        ZNetScene scene = ZNetScene.instance;
        // The repair first finds no supported vanilla shader in an empty scene; once a scene
        // holding the real prefabs wakes, the material's shader becomes supported.
        var material = new Material(new Shader("Custom/Creature", false));
        Host.Wake<ZNetScene>("_NetScene");
        EngineLoop.Frame();
        Assert.Contains("[Warning: Profile Compatibility Fix] Creature shader repair skipped: supported vanilla shader unavailable.", Plugins.Log);
        Assert.False(material.shader.isSupported);
        Host.Wake<ZNetScene>("_NetScene", s => s.m_prefabs.AddRange(scene.m_prefabs));
        EngineLoop.Frame();
        Assert.True(material.shader.isSupported);
        ZNetScene.instance = scene;
    }
}
