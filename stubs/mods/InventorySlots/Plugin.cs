// Stand-in for the InventorySlots mod 1.6.18 to 1.6.25: area quick stack into chests under a lease, and item stacking with Epic Loot's materials.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace InventorySlots
{
    [BepInPlugin("sighsorry.InventorySlots", "InventorySlots", "1.6.25")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class InventorySlotsPlugin : BaseUnityPlugin
    {
        /// <summary>The chest this client is moving items into; waits for its owner until the deadline.</summary>
        public class ContainerAreaSession
        {
            public ZDO Target;
            public float Deadline;
        }

        public static ContainerAreaSession _containerAreaSession;
        public static bool IsReplayingSharedContainerInteraction { get; set; }
        private static EpicLootStackingApi _epicLootStacking;

        private void Awake()
        {
            Config.Bind("1 - General", "Area Quick Stack Range", 10f, new ConfigDescription("Radius of the chests that area quick stack fills.", new AcceptableValueRange<float>(1f, 50f)));
            InitializeEpicLootStacking();
        }

        private void Update()
        {
            if (_containerAreaSession != null && Time.time > _containerAreaSession.Deadline) _containerAreaSession = null;
        }

        /// <summary>Whether someone holds the chest: a lease token that has not expired.</summary>
        public static bool HasContainerAreaLease(ZDO zdo)
        {
            return zdo.GetLong("InventorySlots_AreaLeaseTokenV1", 0L) != 0L && zdo.GetLong("InventorySlots_AreaLeaseExpiryV1", 0L) > ZNet.instance.GetTime().Ticks;
        }

        /// <summary>Asks the chest's owner for a lease; false while another transfer or lease holds.</summary>
        public static bool TryRequestContainerAreaTarget(ZDO zdo)
        {
            if (_containerAreaSession != null || HasContainerAreaLease(zdo)) return false;
            zdo.Set("InventorySlots_AreaLeaseRequesterV1", ZNet.GetUID());
            _containerAreaSession = new ContainerAreaSession { Target = zdo, Deadline = Time.time + 2.5f };
            return true;
        }

        /// <summary>The owner granted the lease: the chest's fresh state is awaited until the new deadline.</summary>
        public static void RPC_ContainerAreaOwnershipResponse(long sender, long token)
        {
            ContainerAreaSession session = _containerAreaSession;
            if (session == null) return;
            session.Target.Set("InventorySlots_AreaLeaseTokenV1", token);
            session.Target.Set("InventorySlots_AreaLeaseExpiryV1", ZNet.instance.GetTime().AddSeconds(8).Ticks);
            session.Deadline = Time.time + 3f;
        }

        public static void InitializeEpicLootStacking()
        {
            PluginInfo loot;
            if (!Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot", out loot)) return;
            try { _epicLootStacking = new EpicLootStackingApi(loot.Instance.GetType().Assembly); }
            catch (Exception e) { Debug.LogWarning("InventorySlots: Epic Loot stacking unavailable: " + e.Message); }
        }

        /// <summary>Puts the source stack onto the target: items with custom data only as Epic Loot's materials whose data merges.</summary>
        public static bool StackItems(ItemDrop.ItemData source, ItemDrop.ItemData target)
        {
            if (source.m_shared.m_name != target.m_shared.m_name) return false;
            var merged = new Dictionary<string, string>();
            if (_epicLootStacking != null && _epicLootStacking.IsMaterial(source)) merged = _epicLootStacking._merge(source, target);
            else if (source.m_customData.Count + target.m_customData.Count > 0) return false;
            if (merged == null) return false;
            foreach (KeyValuePair<string, string> data in merged) target.m_customData[data.Key] = data.Value;
            target.m_stack += source.m_stack;
            source.m_stack = 0;
            return true;
        }

        private class EpicLootStackingApi
        {
            private Func<ItemDrop.ItemData, bool> _shard, _rune, _magic, _material;
            public Func<ItemDrop.ItemData, ItemDrop.ItemData, Dictionary<string, string>> _merge;

            /// <summary>Binds Epic Loot's classifiers and its API's MergeCustomData; an Epic Loot without it leaves material stacking off.</summary>
            public EpicLootStackingApi(Assembly epicLoot)
            {
                Type api = epicLoot.GetType("EpicLoot.API", true);
                _shard = Classifier(api, "IsShardStone");
                _rune = Classifier(api, "IsRunestone");
                _magic = Classifier(api, "IsMagicItem");
                _material = Classifier(api, "IsMagicCraftingMaterial");
                _merge = (Func<ItemDrop.ItemData, ItemDrop.ItemData, Dictionary<string, string>>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, ItemDrop.ItemData, Dictionary<string, string>>), api, "MergeCustomData");
            }

            static Func<ItemDrop.ItemData, bool> Classifier(Type api, string name)
            {
                return (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), api, name);
            }

            public bool IsMaterial(ItemDrop.ItemData item) { return (_shard(item) || _rune(item) || _material(item)) && !_magic(item); }
        }
    }
}
