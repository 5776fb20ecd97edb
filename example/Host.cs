// The host's part, as BepInEx's loader and the game do it: installs the plugins, then runs a short session of the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    /// <summary>The loader's object, which holds every plugin.</summary>
    public static GameObject Manager;

    public static void Main(string[] args)
    {
        // Plugins, config and saves go under a run folder beside the program, while plugin
        // assemblies are still read from the program's own folder.
        Start(Path.Combine(AppContext.BaseDirectory, "run"), args);
        StartWorld();
        EngineLoop.Frames(10);
        EndWorld();
    }

    /// <summary>
    /// Loads the plugins of every assembly beside this program that builds on BepInEx, dependencies first.
    /// An argument Name=Version installs the assembly Name as that version of its plugin.
    /// </summary>
    public static void Start(string root, IEnumerable<string> args)
    {
        // These are set before Chainloader.Initialize and before any plugin wakes, so config files
        // and saves land under root.
        Paths.PluginPath = Path.Combine(root, "BepInEx", "plugins");
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        SaveSystem.SaveDataPath = Path.Combine(root, "save");
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        Chainloader.Initialize();
        // Only arguments with exactly one '=' count: "Loot=0.15.5" maps Loot to 0.15.5 and "a=b=c"
        // is dropped. A name given twice makes ToDictionary throw.
        Dictionary<string, string> versions = args.Select(a => a.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        var pending = new List<KeyValuePair<Type, BepInPlugin>>();
        // Ordinal file order fixes the order of pending. That order decides which ready plugin
        // loads first and which one is forced when none is ready.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f, StringComparer.Ordinal).Where(UsesBepInEx))
        {
            Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
            string version;
            versions.TryGetValue(assembly.GetName().Name, out version);
            foreach (Type type in assembly.GetTypes())
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata != null && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    pending.Add(new KeyValuePair<Type, BepInPlugin>(type, version == null ? metadata : new BepInPlugin(metadata.GUID, metadata.Name, version)));
            }
        }
        // installed holds every candidate GUID, loaded or not, while PluginInfos tells which of
        // them have loaded.
        HashSet<string> installed = new HashSet<string>(pending.Select(p => p.Value.GUID));
        Manager = new GameObject("BepInEx_Manager");
        while (pending.Count > 0)
        {
            // A plugin is ready when each dependency it names is either absent from every
            // candidate or already loaded, so absent dependencies never hold a plugin back here.
            var next = pending.FirstOrDefault(p => p.Key.GetCustomAttributes<BepInDependency>().All(d => !installed.Contains(d.DependencyGUID) || Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)));
            // When nothing is ready, as when two plugins depend on each other, the first pending
            // one is taken so the loop still ends.
            if (next.Key == null) next = pending[0];
            pending.Remove(next);
            // Only a hard dependency that no candidate provides blocks loading; an absent soft
            // dependency is ignored.
            BepInDependency missing = next.Key.GetCustomAttributes<BepInDependency>().FirstOrDefault(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !installed.Contains(d.DependencyGUID));
            if (missing != null)
            {
                System.Console.WriteLine("[Error: BepInEx] Could not load [" + next.Value.Name + "] because it needs " + missing.DependencyGUID);
                continue;
            }
            var info = new PluginInfo { Metadata = next.Value };
            // The entry is registered before AddComponent, which runs Awake on the active Manager.
            // A waking plugin therefore finds itself and all earlier plugins in PluginInfos, but
            // its own Instance is set only after AddComponent returns.
            Chainloader.PluginInfos[next.Value.GUID] = info;
            System.Console.WriteLine("[Info: BepInEx] Loading [" + next.Value.Name + " " + next.Value.Version + "]");
            info.Instance = (BaseUnityPlugin)Manager.AddComponent(next.Key);
        }
    }

    /// <summary>
    /// Reads only the metadata, without loading the assembly, and accepts a file that references an
    /// assembly named exactly BepInEx. Non-.NET files and images without metadata give false.
    /// </summary>
    static bool UsesBepInEx(string file)
    {
        try
        {
            using (var pe = new PEReader(File.OpenRead(file)))
            {
                MetadataReader metadata = pe.GetMetadataReader();
                return metadata.AssemblyReferences.Any(r => metadata.GetString(metadata.GetAssemblyReference(r).Name) == "BepInEx");
            }
        }
        catch (BadImageFormatException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Adds the component to a new object and wakes it once the host has filled it in.</summary>
    public static T Wake<T>(string name, Action<T> fill = null) where T : Component
    {
        var go = new GameObject(name);
        // While the object is inactive, AddComponent does not run Awake, so the component wakes on
        // SetActive(true) after fill has set its fields.
        go.SetActive(false);
        T component = go.AddComponent<T>();
        if (fill != null) fill(component);
        go.SetActive(true);
        return component;
    }

    /// <summary>The game's start as a server: the world loads, the scene and the item database wake with some of the game's prefabs.</summary>
    public static void StartWorld()
    {
        ZNet.SetServer(true, new World("Example", 1L, FileHelpers.FileSource.Local));
        Wake<ZNet>("_ZNet");
        Wake<ZoneSystem>("_ZoneSystem");
        GameObject wood = Prefab("Wood", typeof(ItemDrop)), cultivator = Prefab("Cultivator", typeof(ItemDrop), typeof(PieceTable));
        GameObject dandelion = Harvest("Pickable_Dandelion", Prefab("Dandelion")), branch = Harvest("Pickable_Branch", wood);
        PieceTable cultivatorPieces = cultivator.GetComponent<PieceTable>();
        cultivatorPieces.m_pieces.AddRange(new[] { dandelion, branch });
        // RegisterHarvests reads this table. The dandelion pickable qualifies, but the branch does
        // not because its item is named Wood.
        cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = cultivatorPieces;
        GameObject sapling = Prefab("sapling_dandelion", typeof(ZNetView), typeof(Piece), typeof(Plant)), boar = Prefab("Boar", typeof(Renderer));
        sapling.GetComponent<Plant>().m_grownPrefabs = new[] { dandelion };
        boar.GetComponent<Renderer>().sharedMaterials = new[] { new Material(new Shader("Custom/Creature")) };
        Wake<ObjectDB>("_ObjectDB", db =>
        {
            db.m_items.AddRange(new[] { wood, cultivator });
            // 101 recipes pass ReadyDatabase, which needs more than 100 recipes plus a Wood
            // prefab.
            for (int i = 0; i < 101; i++) db.m_recipes.Add(new Recipe { m_item = wood.GetComponent<ItemDrop>() });
        });
        // RaspberryBush is in Fruits, so SetFruit replaces its 240-minute respawn with the
        // configured interval. piece_workbench is the prefab that ReadyIdols checks for.
        Wake<ZNetScene>("_NetScene", s => s.m_prefabs.AddRange(new[] { Harvest("RaspberryBush", null), dandelion, branch, sapling, boar, Prefab("piece_workbench", typeof(Piece)), Portal() }));
        Wake<Minimap>("_Minimap");
        Wake<Console>("Console");
        Wake<MessageHud>("MessageHud");
        EngineLoop.Frame();
    }

    /// <summary>A prefab: an inactive object with the components, which never wakes.</summary>
    public static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        // The object is deactivated before components are added, so none of them ever runs Awake.
        go.SetActive(false);
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    static GameObject Harvest(string name, GameObject item)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Pickable));
        go.GetComponent<Pickable>().m_itemPrefab = item;
        go.GetComponent<Pickable>().m_respawnTimeMinutes = 240f;
        return go;
    }

    /// <summary>The game's wooden portal: its view, the portal and the trigger that the player walks into.</summary>
    static GameObject Portal()
    {
        GameObject portal = Prefab("portal_wood", typeof(ZNetView), typeof(TeleportWorld));
        var trigger = new GameObject("TeleportTrigger");
        // As a child of an inactive prefab, the trigger stays inactive too.
        trigger.transform.SetParent(portal.transform, false);
        trigger.AddComponent<TeleportWorldTrigger>();
        return portal;
    }

    /// <summary>The world is saved and the server shuts down.</summary>
    public static void EndWorld()
    {
        ZNet.instance.SaveWorld(true);
        ZNet.instance.Shutdown(false);
    }
}
