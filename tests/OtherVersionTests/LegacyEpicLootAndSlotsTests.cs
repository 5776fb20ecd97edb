/*
 * Exercises InventorySlots chest-area leases and the EpicLoot shard-variant and bag-prompt bridges
 * with EpicLoot 0.15.1 and InventorySlots 1.6.18 from Game.Start. The lease test clears the static
 * container-area session itself, so later tests start without one.
 */
using EpicLoot;
using InventorySlots;
using UnityEngine;
using Xunit;

public class LegacyEpicLootAndSlotsTests
{
    public LegacyEpicLootAndSlotsTests() { Game.Start(); }

    /// <summary>
    /// Writes the three lease keys: a fixed token, an expiry 8 seconds past network time, and the
    /// requester UID, which decides whether the lease counts as the local player's own.
    /// </summary>
    static void Lease(ZDO zdo, long requester)
    {
        zdo.Set("InventorySlots_AreaLeaseTokenV1", 9L);
        zdo.Set("InventorySlots_AreaLeaseExpiryV1", ZNet.instance.GetTime().AddSeconds(8).Ticks);
        zdo.Set("InventorySlots_AreaLeaseRequesterV1", requester);
    }

    /// <summary>
    /// Seconds left until the current container-area session's deadline, measured against Unity
    /// frame time.
    /// </summary>
    static float Wait() { return InventorySlotsPlugin._containerAreaSession.Deadline - Time.time; }

    [Fact]
    public void AbandonedOwnChestLeaseIsRecoveredAndChestWaitsLast4Seconds()
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
        Lease(zdo, 42L);
        // A live lease held by requester 42 blocks the request, while the same lease written with
        // the local UID is reclaimed.
        Assert.False(InventorySlotsPlugin.TryRequestContainerAreaTarget(zdo));
        Lease(zdo, ZNet.GetUID());
        Assert.True(InventorySlotsPlugin.TryRequestContainerAreaTarget(zdo));
        Assert.Equal(4f, Wait(), 3);
        InventorySlotsPlugin.RPC_ContainerAreaOwnershipResponse(0L, 7L);
        Assert.Equal(4f, Wait(), 3);
        // With more sync time on, the wait is 4 seconds and an ownership response leaves it there;
        // with it off, the wait starts at 2.5 and the response moves it to 3.
        Plugins.Setting<bool>("local.profile.compatibilityfix", "Containers", "Allow More Time For Chest Synchronization").Value = false;
        InventorySlotsPlugin._containerAreaSession = null;
        Lease(zdo, ZNet.GetUID());
        Assert.True(InventorySlotsPlugin.TryRequestContainerAreaTarget(zdo));
        Assert.Equal(2.5f, Wait(), 3);
        InventorySlotsPlugin.RPC_ContainerAreaOwnershipResponse(0L, 7L);
        Assert.Equal(3f, Wait(), 3);
        InventorySlotsPlugin._containerAreaSession = null;
    }

    [Fact]
    public void ShardStonesWithOneVariantGetVariantZero()
    {
        // A shard with one variant is pinned to variant 0, even when it is added as a known item
        // with variant 3; dust keeps variant 1.
        ItemDrop shard = Host.Wake<ItemDrop>("ShardRare", i => i.m_itemData.m_shared = new ItemDrop.SharedData { m_name = "$mod_epicloot_Rare $mod_epicloot_assets_shardstone", m_variants = 1, m_icons = new Sprite[1] });
        ItemDrop dust = Host.Wake<ItemDrop>("DustRare", i => i.m_itemData.m_shared.m_name = "$mod_epicloot_Rare $mod_epicloot_assets_dust");
        Assert.Equal(new[] { 0, 1 }, new[] { shard.m_itemData.m_variant, dust.m_itemData.m_variant });
        ItemDrop.ItemData known = shard.m_itemData.Clone();
        known.m_variant = 3;
        Plugins.Creature<Player>("Player").AddKnownItem(known);
        Assert.Equal(0, known.m_variant);
    }

    [Fact]
    public void LegacyBagBridgesFindTheSocketOverlayKey()
    {
        InventoryPromptHost.IsOpen = true;
        Assert.True(TrollingFishing.EpicLootBagCompatibility.ShouldYieldUse);
        Assert.True(UsefulTankards.EpicLootStorageCompatibility.ShouldYieldUse);
        InventoryPromptHost.IsOpen = false;
    }
}
