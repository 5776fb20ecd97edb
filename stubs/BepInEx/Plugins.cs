// Stand-in for BepInEx's plugin model and loader state: attributes, BaseUnityPlugin, PluginInfo, Chainloader, Paths, Utility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Takes the loader's PluginInfo of this plugin, its log source and its config file.</summary>
        protected BaseUnityPlugin()
        {
            // Without the attribute this fails with a null reference; BepInEx throws an
            // InvalidOperationException naming the class.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            PluginInfo info;
            // A plugin missing from PluginInfos gets an info with no Instance here; BepInEx sets
            // it to this plugin.
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info) ? info : new PluginInfo { Metadata = metadata };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
    }

    public static class Utility
    {
        /// <summary>Looks for &lt;name&gt;.dll under the directory and its subfolders and loads the first that loads.</summary>
        public static bool TryResolveDllAssembly(AssemblyName assemblyName, string directory, out Assembly assembly)
        {
            assembly = null;
            if (!Directory.Exists(directory)) return false;
            foreach (string path in Directory.EnumerateFiles(directory, assemblyName.Name + ".dll", SearchOption.AllDirectories))
            {
                // Only BadImageFormatException is skipped here; BepInEx skips a file on any load
                // failure.
                try { assembly = Assembly.LoadFrom(path); return true; }
                catch (BadImageFormatException) { }
            }
            return false;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static bool initialized;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Lets an assembly that the runtime cannot find be looked for under the plugin folder, as the loader does.</summary>
        public static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                Assembly found;
                return Utility.TryResolveDllAssembly(new AssemblyName(args.Name), Paths.PluginPath, out found) ? found : null;
            };
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, which Lib.Harmony lacks.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
