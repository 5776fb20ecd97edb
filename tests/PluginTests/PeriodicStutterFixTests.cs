/*
 * Checks the PeriodicStutterFix plugin's effects on recurring work in other mods, mostly by
 * reading one of its static counters before a step and expecting a set increase after it. The
 * cases cover DataForge lookups, AutomaticFuel's container list and search, select vibration,
 * blueprint folder polling, summon dismiss scans, rain wear checks, a recipe debug line, food
 * enumeration, kinematic floaters, surtling sound views and a material property block. Game.Start
 * starts the plugins only once, so every case shares one world, and any setting changed here is
 * set back.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using AutomaticFuel;
using AutomaticFuel.Patches;
using BepInEx;
using BossRules;
using HarmonyLib;
using Homestead;
using MagicRevamp.Functions;
using NoRainDamage;
using Recycle_N_Reclaim.GamePatches.Recycling;
using RenegadeVikings.Utilities;
using UnityEngine;
using Xunit;

public class PeriodicStutterFixTests
{
    public PeriodicStutterFixTests() { Game.Start(); }

    /// <summary>
    /// Builds a chest at x along the x axis with a network view. It is Public by default and a
    /// Piece whose creator is 9; passing piece false leaves the Piece off.
    /// </summary>
    static Container Chest(float x, Container.PrivacySetting privacy = Container.PrivacySetting.Public, bool piece = true)
    {
        return Host.Wake<Container>("piece_chest", c =>
        {
            c.transform.position = new Vector3(x, 0f, 0f);
            c.m_privacy = privacy;
            c.gameObject.AddComponent<ZNetView>();
            if (piece) c.gameObject.AddComponent<Piece>().SetCreator(9L);
        });
    }

    /// <summary>
    /// Creates a new empty folder under the temp path, unique for each call.
    /// </summary>
    static string Folder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName; }

    /// <summary>
    /// Asks BepInEx to resolve DataForge from the folder, and only the success flag is kept.
    /// </summary>
    static bool Resolve(string folder) { Assembly found; return Utility.TryResolveDllAssembly(new AssemblyName("DataForge"), folder, out found); }

    // S1 and S7 share the one-way step of DataForge appearing in this process.
    [Fact]
    public void DataForgeLookupsAreCachedAndItsBridgeWaitsUntilItIsThere()
    {
        // dll is a DataForge.dll saved in its own folder, while early and late start empty.
        string dll = Path.Combine(Folder(), "DataForge.dll"), early = Folder(), late = Folder();
        // An empty assembly named DataForge, built against the runtime's core library, gives a
        // real file to copy into folders.
        var builder = new PersistedAssemblyBuilder(new AssemblyName("DataForge"), typeof(object).Assembly);
        builder.DefineDynamicModule("DataForge");
        builder.Save(dll);
        int skipped = PeriodicStutterFix.SkippedMissingBridgeLookups;
        // DataForge isn't loaded, so the bridge returns false and the skip counter rises by one.
        Assert.False(DataForgeStatusEffectBridge.TryResolveAndSubscribe());
        Assert.Equal(skipped + 1, PeriodicStutterFix.SkippedMissingBridgeLookups);

        // A failed lookup in early stays failed even after the dll is copied in.
        Assert.False(Resolve(early));
        File.Copy(dll, Path.Combine(early, "DataForge.dll"));
        Assert.False(Resolve(early));
        // After an unrelated dynamic assembly is defined, the same lookup in early succeeds.
        AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("AnyAssembly"), AssemblyBuilderAccess.Run);
        Assert.True(Resolve(early));

        Assert.False(Resolve(late));
        File.Copy(dll, Path.Combine(late, "DataForge.dll"));
        Assert.False(Resolve(late));
        // Once DataForge.dll is in the plugin folder, late also resolves, but not at once. The
        // loop polls up to 100 times 50 ms, about five seconds.
        File.Copy(dll, Path.Combine(Paths.PluginPath, "DataForge.dll"));
        for (int i = 0; i < 100 && !Resolve(late); i++) Thread.Sleep(50);
        Assert.True(Resolve(late));

        // Now the bridge resolves, and the skip counter stays at its earlier value plus one.
        Assert.True(DataForgeStatusEffectBridge.TryResolveAndSubscribe());
        Assert.Equal(skipped + 1, PeriodicStutterFix.SkippedMissingBridgeLookups);
    }

    [Fact]
    public void DestroyedContainersLeaveTheFuelList()
    {
        // Destroying one chest removes it from AutomaticFuel's Configs.ContainerList, while the
        // other chest stays in the list.
        Container kept = Chest(7000f), gone = Chest(7001f);
        UnityEngine.Object.Destroy(gone.gameObject);
        Assert.DoesNotContain(gone, Configs.ContainerList);
        Assert.Contains(kept, Configs.ContainerList);
    }

    [Fact]
    public void SelectVibrationOnlyPlaysForGamepadOrTouch()
    {
        // The vibration object starts inactive. Each play is counted by the "(Clone)" objects it
        // leaves in the scene.
        GamepadRumble.m_globalSelectVibration = new GameObject("ui_select_vibration");
        GamepadRumble.m_globalSelectVibration.SetActive(false);
        Func<int> played = () => Array.FindAll(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.name == "ui_select_vibration(Clone)").Length;
        GamepadRumble.PlayGlobalSelectVibration();
        // With neither gamepad nor touch active, nothing is spawned.
        Assert.Equal(0, played());
        ZInput.m_gamepadActive = true;
        GamepadRumble.PlayGlobalSelectVibration();
        ZInput.m_gamepadActive = false;
        ZInput.m_touchActive = true;
        GamepadRumble.PlayGlobalSelectVibration();
        ZInput.m_touchActive = false;
        // One play for the gamepad and one for touch give two clones.
        Assert.Equal(2, played());
    }

    [Fact]
    public void FuelSearchKeepsOrderRangePieceAndAccessChecksAndLoads()
    {
        // The local player's ID is 5, while Chest makes every piece's creator 9.
        Player player = Plugins.Creature<Player>("Fueler", p => p.m_playerID = 5L);
        player.SetLocalPlayer();
        // Within 50 of x 5000, loose is not a piece, foreign is private and warded sits under a
        // guard stone; far at 5100 is out of range. Only first and second pass, in creation order.
        Container first = Chest(5000f), loose = Chest(5001f, piece: false), foreign = Chest(5002f, Container.PrivacySetting.Private), warded = Chest(5030f), far = Chest(5100f), second = Chest(5003f);
        Host.Wake<PrivateArea>("guard_stone", w => w.transform.position = new Vector3(5030f, 0f, 0f));
        // first holds an item in memory, but its ZDO stores an inventory package whose count is
        // zero. After the search first is empty, so the search read the ZDO.
        first.GetInventory().AddItem(new ItemDrop.ItemData());
        var empty = new ZPackage();
        empty.Write(0);
        first.GetComponent<ZNetView>().GetZDO().Set("items", Convert.ToBase64String(empty.GetArray()));
        int searches = PeriodicStutterFix.OptimizedFuelSearches;
        Assert.Equal(new[] { first, second }, TastyUtils.GetNearbyContainers(new Vector3(5000f, 0f, 0f), 50f));
        Assert.Empty(first.GetInventory().GetAllItems());
        // The one call is counted as one optimized search.
        Assert.Equal(searches + 1, PeriodicStutterFix.OptimizedFuelSearches);
        UnityEngine.Object.Destroy(player.gameObject);
    }

    [Fact]
    public void BlueprintFolderIsCheckedOnceASecondWhileItsWatcherIsHealthy()
    {
        // _watcherFaulted is private, so it is read and written by reflection.
        FieldInfo faulted = AccessTools.Field(typeof(ZoneBlueprintDirectoryWatcher), "_watcherFaulted");
        ZoneBlueprintDirectoryWatcher.Reset();
        int skipped = PeriodicStutterFix.SkippedBlueprintPolls;
        EngineLoop.Frames(2); // made while missing, then checked: Reset re-armed the schedule
        EngineLoop.Frames(10);
        // Each of the ten frames skips a poll.
        Assert.Equal(skipped + 10, PeriodicStutterFix.SkippedBlueprintPolls);
        EngineLoop.Frame(1f); // a second later it is checked again
        faulted.SetValue(null, true);
        EngineLoop.Frames(2); // reconnected while faulted, then checked once more after its Reset
        Assert.False((bool)faulted.GetValue(null));
        // The frames run while faulted add no skips, and the next healthy frame skips again.
        Assert.Equal(skipped + 10, PeriodicStutterFix.SkippedBlueprintPolls);
        EngineLoop.Frame();
        Assert.Equal(skipped + 11, PeriodicStutterFix.SkippedBlueprintPolls);
    }

    [Fact]
    public void SummonDismissScanOnlyWhileTheUnsummonKeyIsDown()
    {
        Character summon = Plugins.Creature<Character>("BMR_Summon_Wolf");
        // The key is whatever MagicRevamp's Unsummon Key setting is bound to.
        KeyCode key = Plugins.Setting<BepInEx.Configuration.KeyboardShortcut>("blacks7ar.MagicRevamp", "Summons", "Unsummon Key").Value.MainKey;
        int skipped = PeriodicStutterFix.SkippedSummonScans;
        EngineLoop.Frame();
        // With the key up, the frame skips the scan.
        Assert.Equal(skipped + 1, PeriodicStutterFix.SkippedSummonScans);
        Input.Press(key);
        EngineLoop.Frame();
        Input.Release(key);
        // Unity's == reports a destroyed object as null, so holding the key dismissed the summon
        // without adding a skip.
        Assert.True(summon == null);
        Assert.Equal(skipped + 1, PeriodicStutterFix.SkippedSummonScans);
    }

    [Fact]
    public void NoWetCheckWhileRainDamageIsOff()
    {
        var piece = Host.Wake<WearNTear>("piece_roofless");
        int skipped = PeriodicStutterFix.SkippedRainChecks;
        // Rain damage is at 0 here, so one wear update skips the wet check.
        piece.UpdateWear(1f);
        Assert.Equal(skipped + 1, PeriodicStutterFix.SkippedRainChecks);
        NoRainDamagePlugin.maxRainDamagePercentage.Value = 50f;
        piece.UpdateWear(1f);
        NoRainDamagePlugin.maxRainDamagePercentage.Value = 0f;
        Assert.Equal(99.5f, piece.m_health);
        // Only the update made with rain damage off raised the counter, and the piece ends at 99.5
        // health.
        Assert.Equal(skipped + 1, PeriodicStutterFix.SkippedRainChecks);
    }

    [Fact]
    public void MissingRecipeDebugLineIsQuietUnlessTurnedOff()
    {
        var item = new ItemDrop.ItemData();
        item.m_shared.m_name = "$item_unmade";
        var quiet = Plugins.Setting<bool>("local.profile.periodicstutterfix", "Optimizations", "Suppress Repeated Recipe Miss Debug Logs");
        // The lookup returns null for an item with no recipe and, while the setting is on, logs
        // nothing naming it.
        Assert.Null(Reclaimer.TryFindRecipeForItem(item));
        Assert.DoesNotContain("$item_unmade", Plugins.Log);
        quiet.Value = false;
        Reclaimer.TryFindRecipeForItem(item);
        quiet.Value = true;
        // With the setting off, Recycle_N_Reclaim's own debug line appears.
        Assert.Contains("[Debug: Recycle_N_Reclaim] No recipe found for $item_unmade", Plugins.Log);
    }

    [Fact]
    public void UnusedFoodFilterIsSkippedUnlessTurnedOff()
    {
        Container chest = Chest(9000f);
        // An item with m_food 20 gives the chest food to enumerate.
        chest.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = new ItemDrop.SharedData { m_food = 20f } });
        var skip = Plugins.Setting<bool>("local.profile.periodicstutterfix", "Optimizations", "Skip Unused Renegade Food Enumeration");
        int skipped = PeriodicStutterFix.SkippedFoodEnumerations;
        // The chest is still found while enumeration is skipped. Only the first call counts,
        // because the second ran with skipping off.
        Assert.Equal(new[] { chest }, Helper.GetNearbyContainers(new Vector3(9000f, 0f, 0f), 10f));
        skip.Value = false;
        Helper.GetNearbyContainers(new Vector3(9000f, 0f, 0f), 10f);
        skip.Value = true;
        Assert.Equal(skipped + 1, PeriodicStutterFix.SkippedFoodEnumerations);
    }

    [Fact]
    public void KinematicFloatersGetNoVelocityOrForce()
    {
        // body is filled from the setup callback so the loop can change it.
        Rigidbody body = null;
        var floater = Host.Wake<CustomFloater>("MagicItem", f => body = f.gameObject.AddComponent<Rigidbody>());
        foreach (bool kinematic in new[] { true, false })
        {
            body.isKinematic = kinematic;
            body.linearVelocity = Vector3.one;
            body.angularVelocity = Vector3.zero;
            // The floater is put below y 0 before each frame.
            floater.transform.position = new Vector3(0f, -1f, 0f);
            EngineLoop.Frame();
            // A kinematic body keeps the velocities set above, while a non-kinematic one has them
            // changed by the frame.
            Assert.Equal(kinematic, body.linearVelocity == Vector3.one);
            Assert.Equal(kinematic, body.angularVelocity == Vector3.zero);
        }
    }

    [Fact]
    public void IncomingSurtlingSoundsGetAViewAndNestedViewsGo()
    {
        foreach (string name in new[] { "sfx_summonsurtling_cast_TW", "sfx_summonsurtling_prespawn_TW" })
        {
            // The prefab hash comes from the name, so the scene builds that sound prefab for the
            // ZDO.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, name.GetStableHashCode());
            GameObject sound = ZNetScene.instance.CreateObject(zdo);
            ZNetView view = sound.GetComponent<ZNetView>();
            // The created sound has a view on the same ZDO, and TimedDestruction's private m_nview
            // points at that view.
            Assert.Same(zdo, view.GetZDO());
            Assert.Same(view, AccessTools.Field(typeof(TimedDestruction), "m_nview").GetValue(sound.GetComponent<TimedDestruction>()));
        }
        var surtling = Host.Wake<ZNetView>("Surtling");
        // Instantiated under a surtling that has its own view, the pet sound keeps no view of its
        // own.
        GameObject pet = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sfx_surtling_pet_TW"), surtling.transform);
        Assert.Null(pet.GetComponent<ZNetView>());
    }

    [Fact]
    public void MissingMaterialPropertyBlockIsMadeBeforeTheUpdate()
    {
        var materials = Host.Wake<MaterialMan>("_MaterialMan");
        var tinted = new GameObject("Tinted");
        tinted.AddComponent<Renderer>();
        materials.SetValue(tinted, "_Color", Color.white);
        // MaterialMan keeps a container per object in its private m_containers. Clearing that
        // container's property block and then setting a value again leaves a new block in place.
        object container = ((IDictionary)AccessTools.Field(typeof(MaterialMan), "m_containers").GetValue(materials))[tinted];
        FieldInfo block = AccessTools.Field(container.GetType(), "m_propertyBlock");
        block.SetValue(container, null);
        materials.SetValue(tinted, "_Color", Color.black);
        Assert.NotNull(block.GetValue(container));
    }
}
