using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class CompatibilityTests
{
    public CompatibilityTests() { Game.Start(); }

    [Fact]
    public void HarvestsAndPlantsTakeTheConfiguredMinutes()
    {
        ZNetScene scene = Object.FindObjectsOfType<ZNetScene>()[0];
        Func<string, Pickable> grow = name => Object.Instantiate(scene.GetPrefab(name)).GetComponent<Pickable>();
        Pickable fruit = grow("RaspberryBush"), harvest = grow("Pickable_Dandelion"), branch = grow("Pickable_Branch");
        Pickable other = Host.Wake<Pickable>("Pickable_Mushroom", p => p.m_respawnTimeMinutes = 200f);
        Assert.Equal(new[] { 30f, 30f, 240f, 200f }, new[] { fruit, harvest, branch, other }.Select(p => p.m_respawnTimeMinutes));
        Assert.True(fruit.IsInvoking("UpdateRespawn") && harvest.IsInvoking("UpdateRespawn"));
        Assert.Equal(1800f, Object.Instantiate(scene.GetPrefab("sapling_dandelion")).GetComponent<Plant>().m_growTime);
        Assert.Contains("Harvest intervals set to 30 minutes: 2 renewable harvest prefabs, 1 plants.", Plugins.Log);
    }

    [Fact]
    public void FarmHeimCyclesLastTheConfiguredMinutes()
    {
        var farm = Host.Wake<FarmHeim.FarmPlantSystem>("FH_Plant", f => f.gameObject.AddComponent<ZNetView>());
        Assert.Equal(1800f, farm.SortearDuracaoDoCiclo(true));
        Assert.Equal(1800d, farm.ObterDuracaoAtualDoCiclo());
        Assert.Equal(0d, Host.Wake<FarmHeim.FarmPlantSystem>("FH_Plant").ObterDuracaoAtualDoCiclo());
    }

    [Fact]
    public void UnsupportedCreatureShadersTakeBoarsAfterSceneAwake()
    {
        var prefabs = Object.FindObjectsOfType<ZNetScene>()[0].m_prefabs;
        var material = new Material(new Shader("Custom/Creature", false));
        Host.Wake<ZNetScene>("_NetScene");
        EngineLoop.Frame();
        Assert.Contains("[Warning: Profile Compatibility Fix] Creature shader repair skipped: supported vanilla shader unavailable.", Plugins.Log);
        Assert.False(material.shader.isSupported);
        Host.Wake<ZNetScene>("_NetScene", s => s.m_prefabs.AddRange(prefabs));
        EngineLoop.Frame();
        Assert.True(material.shader.isSupported);
    }
}
