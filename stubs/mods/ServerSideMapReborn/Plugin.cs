// Stand-in for the ServerSideMapReborn mod 0.1.1: the server's explored map of the world, 2048 x 2048 pixels.
using System.IO;
using BepInEx;
using HarmonyLib;

namespace ServerSideMapReborn
{
    [BepInPlugin("local.valheim.serversidemapreborn", "ServerSideMapReborn", "0.1.1")]
    public class ServerSideMapRebornPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("local.valheim.serversidemapreborn");
            harmony.Patch(AccessTools.Method(typeof(ZNet), "LoadWorld"), postfix: new HarmonyMethod(typeof(SaveWorld.ZnetPatchLoadMap), "Postfix"));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "SaveWorldThread"), postfix: new HarmonyMethod(typeof(SaveWorld.ZnetPatchSaveWorldThread), "Postfix"));
        }
    }

    /// <summary>Keeps the map beside the world's save, under the world's name.</summary>
    public static class SaveWorld
    {
        static string MapPath()
        {
            var world = (World)AccessTools.Field(typeof(ZNet), "m_world").GetValue(null);
            return Path.Combine(SaveSystem.GetWorldsSaveRootPath(world.m_fileSource), world.m_worldName + ".mod.serversidemap.explored");
        }

        public static class ZnetPatchLoadMap
        {
            public static void Postfix()
            {
                string path = MapPath();
                ExplorationDatabase.SetMapData(File.Exists(path) ? new ZPackage(File.ReadAllBytes(path)) : ExplorationDatabase.Default());
            }
        }

        public static class ZnetPatchSaveWorldThread
        {
            public static void Postfix() { File.WriteAllBytes(MapPath(), ExplorationDatabase.GetMapData().GetArray()); }
        }
    }

    public static class ExplorationDatabase
    {
        public const int MapSize = 2048;
        static bool[] explored = new bool[MapSize * MapSize];

        /// <summary>The map of a world that nobody has explored yet.</summary>
        public static ZPackage Default()
        {
            var pkg = new ZPackage();
            pkg.Write(MapSize);
            pkg.Write(new byte[MapSize * MapSize / 8]);
            return pkg;
        }

        public static void SetMapData(ZPackage pkg)
        {
            pkg.SetPos(0);
            int size = pkg.ReadInt();
            byte[] bits = pkg.ReadByteArray();
            explored = new bool[size * size];
            for (int i = 0; i < explored.Length; i++) explored[i] = (bits[i / 8] & (1 << (i % 8))) != 0;
        }

        public static ZPackage GetMapData()
        {
            var bits = new byte[explored.Length / 8];
            for (int i = 0; i < explored.Length; i++) if (explored[i]) bits[i / 8] |= (byte)(1 << (i % 8));
            var pkg = new ZPackage();
            pkg.Write(MapSize);
            pkg.Write(bits);
            return pkg;
        }
    }
}
