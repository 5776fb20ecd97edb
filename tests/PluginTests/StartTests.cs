/*
 * Checks what the profile plugins do at start and in play. The four profile plugins load and read
 * the config files written by Game.Start. Tamed or Players-faction attackers do no damage to a
 * player-built piece, while others do. A listed essence weighs nothing through GetWeight and in
 * its shared data once ObjectDB wakes.
 */
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

public class StartTests
{
    public StartTests() { Game.Start(); }

    [Fact]
    public void TheFourPluginsStartAndBindTheirSettings()
    {
        foreach (string guid in new[] { "local.profile.mapsavefix", "local.profile.compatibilityfix", "local.profile.periodicstutterfix", "local.profile.keybindcompat" })
            Assert.NotNull(Chainloader.PluginInfos[guid].Instance);
        // 30 is the value written to the config file.
        Assert.Equal(30, Plugins.Setting<int>("local.profile.compatibilityfix", "Farming", "Fruit Regrowth Minutes").Value);
        Assert.True(Plugins.Setting<bool>("local.profile.periodicstutterfix", "Optimizations", "Enable DataForge Cache").Value);
        Assert.Contains("Fruit timing and scoped compatibility fixes ready.", Plugins.Log);
        Assert.Contains("Cloud-safe exploration sidecar path fix active", Plugins.Log);
    }

    [Fact]
    public void AlliedCreaturesDoNotDamagePlayerBuiltPieces()
    {
        // The piece's creator is 7, which makes it player-built.
        var piece = Host.Wake<WearNTear>("piece_wall", w => w.gameObject.AddComponent<Piece>().SetCreator(7L));
        var hit = new HitData { m_damage = new DamageTypes { m_damage = 10f } };
        hit.SetAttacker(Plugins.Creature<Character>("Wolf", c => c.SetTamed(true)));
        piece.Damage(hit);
        hit.SetAttacker(Plugins.Creature<Character>("Summon", c => c.m_faction = Character.Faction.Players));
        piece.Damage(hit);
        Assert.Equal(100f, piece.m_health);
        hit.SetAttacker(Plugins.Creature<Character>("Greydwarf"));
        piece.Damage(hit);
        hit.SetAttacker(Plugins.Creature<Player>("Player"));
        piece.Damage(hit);
        // Each hit deals 10. Only the greydwarf and the player count, so 100 − 2 × 10 = 80.
        Assert.Equal(80f, piece.m_health);
    }

    [Fact]
    public void ListedEssencesWeighNothing()
    {
        ItemDrop essence = Host.Wake<ItemDrop>("Essence_Fire", i => i.m_itemData.m_shared.m_weight = 2f);
        ItemDrop wood = Host.Wake<ItemDrop>("Wood", i => i.m_itemData.m_shared.m_weight = 2f);
        essence.m_itemData.m_dropPrefab = essence.gameObject;
        // GetWeight already gives zero for the essence before ObjectDB wakes.
        Assert.Equal(0f, essence.m_itemData.GetWeight());
        Assert.Equal(2f, wood.m_itemData.GetWeight());
        // When ObjectDB wakes with both items, the essence's stored weight becomes zero and the
        // wood keeps 2.
        Host.Wake<ObjectDB>("_ObjectDB", db => db.m_items.AddRange(new[] { essence.gameObject, wood.gameObject }));
        Assert.Equal(0f, essence.m_itemData.m_shared.m_weight);
        Assert.Equal(2f, wood.m_itemData.m_shared.m_weight);
    }
}
