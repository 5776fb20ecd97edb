/*
 * Redirects where a server-side map mod keeps its exploration data: Harmony prefixes take the
 * place of the mod's load and save postfixes and read or write a sidecar file beside the world
 * saves. Both paths go through SavePath. A failed load sets a shared flag that stops later saves
 * for that world.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using ServerSideMapReborn;

[BepInPlugin("local.profile.mapsavefix", "Profile Map Save Compatibility", "1.0.0")]
[BepInDependency("local.valheim.serversidemapreborn", BepInDependency.DependencyFlags.HardDependency)]
public class MapSaveFix : BaseUnityPlugin
{
    static BepInEx.Logging.ManualLogSource log;
    static bool loadFailed;
    void Awake()
    {
        log = Logger;
        var harmony = new Harmony("local.profile.mapsavefix");
        // Both prefixes return false, so Harmony skips the original postfix bodies entirely.
        harmony.Patch(AccessTools.Method("ServerSideMapReborn.SaveWorld+ZnetPatchLoadMap:Postfix"), prefix: new HarmonyMethod(typeof(MapSaveFix), nameof(Load)));
        harmony.Patch(AccessTools.Method("ServerSideMapReborn.SaveWorld+ZnetPatchSaveWorldThread:Postfix"), prefix: new HarmonyMethod(typeof(MapSaveFix), nameof(Save)));
        Logger.LogInfo("Cloud-safe exploration sidecar path fix active");
    }
    static World WorldNow() { return (World)AccessTools.Field(typeof(ZNet), "m_world").GetValue(null); }
    static string SavePath()
    {
        World w = WorldNow();
        string root = SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Default);
        // Cloud worlds get a subfolder under the default save root and are named by uid; other
        // worlds are named by world name.
        if (w.m_fileSource == FileHelpers.FileSource.Cloud) root = Path.Combine(root, "ServerSideMapCloud");
        Directory.CreateDirectory(root);
        return Path.Combine(root, w.m_fileSource == FileHelpers.FileSource.Cloud ? w.m_uid+".mod.serversidemap.explored" : w.m_worldName+".mod.serversidemap.explored");
    }
    static bool Load()
    {
        loadFailed=false;
        try
        {
            string path=SavePath(); byte[] b=File.Exists(path)?File.ReadAllBytes(path):null;
            // A missing or zero-length file starts the map from defaults instead of parsing
            // nothing.
            if(b==null || b.Length==0) ExplorationDatabase.SetMapData(ExplorationDatabase.Default());
            else ExplorationDatabase.SetMapData(new ZPackage(b));
            log.LogInfo("Exploration sidecar loaded: " + path);
        }
        catch(Exception e){ log.LogError(e); loadFailed=true; ExplorationDatabase.SetMapData(ExplorationDatabase.Default()); }
        return false;
    }
    static bool Save()
    {
        // Without this, the defaults set after a failed load would overwrite the unread file on
        // disk.
        if(loadFailed){ log.LogError("Exploration save skipped: the sidecar could not be loaded at world load and is kept as it is"); return false; }
        // An empty map array is never written.
        try { byte[] b=ExplorationDatabase.GetMapData().GetArray(); if(b.Length>0) AtomicFile.Write(SavePath(), b); }
        catch(Exception e){ log.LogError("Exploration save failed (world save retained): " + e); }
        return false;
    }
}
