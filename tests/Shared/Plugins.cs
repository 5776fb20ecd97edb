using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Starts the plugins once in this test process through the example's loader, with the world
// running, and keeps what they log.
public static class Plugins
{
    static readonly StringWriter log = new StringWriter();
    static bool started;

    /// <summary>Config files (GUID to text) are written before the plugins start and read their settings.</summary>
    public static void Start(string[] args, IDictionary<string, string> configs)
    {
        if (started) return;
        started = true;
        System.Console.SetOut(TextWriter.Synchronized(log));
        string root = Path.Combine(Path.GetTempPath(), "profilefixes-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        foreach (KeyValuePair<string, string> config in configs)
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", config.Key + ".cfg"), config.Value);
        Host.Start(root, args);
        Host.StartWorld();
    }

    public static string Log { get { return log.ToString(); } }

    /// <summary>A creature or player with a network view, awake in the world.</summary>
    public static T Creature<T>(string name, Action<T> fill = null) where T : Character
    {
        return Host.Wake<T>(name, c => { c.gameObject.AddComponent<ZNetView>(); if (fill != null) fill(c); });
    }

    /// <summary>Another scene wakes with the prefabs (its Awake hooks run); the example's stays the scene.</summary>
    public static void WakeScene(params GameObject[] prefabs)
    {
        ZNetScene scene = ZNetScene.instance;
        Host.Wake<ZNetScene>("_NetScene", s => s.m_prefabs.AddRange(prefabs));
        ZNetScene.instance = scene;
    }

    public static ConfigEntry<T> Setting<T>(string guid, string section, string key)
    {
        return (ConfigEntry<T>)BepInEx.Bootstrap.Chainloader.PluginInfos[guid].Instance.Config[new ConfigDefinition(section, key)];
    }
}
