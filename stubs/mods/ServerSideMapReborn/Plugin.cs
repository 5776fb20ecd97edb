// Stand-in for the ServerSideMapReborn mod 0.1.1: the server's explored map of the world, 2048 x 2048 pixels.
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ServerSideMapReborn
{
    [BepInPlugin("local.valheim.serversidemapreborn", "ServerSideMapReborn", "0.1.1")]
    public class ServerSideMapRebornPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Store.shareMap = Config.Bind("Server", "Share Map", true, "Share what each player explores with everyone.");
            var harmony = new Harmony("local.valheim.serversidemapreborn");
            harmony.Patch(AccessTools.Method(typeof(ZNet), "LoadWorld"), postfix: new HarmonyMethod(typeof(SaveWorld.ZnetPatchLoadMap), "Postfix"));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "SaveWorldThread"), postfix: new HarmonyMethod(typeof(SaveWorld.ZnetPatchSaveWorldThread), "Postfix"));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"), postfix: new HarmonyMethod(typeof(ExplorationMapSync), "RegisterRpcs"));
            harmony.Patch(AccessTools.Method(typeof(Minimap), "Explore"), postfix: new HarmonyMethod(typeof(ExplorationMapSync), "SendExplored"));
        }
    }

    public static class Store
    {
        internal static ConfigEntry<bool> shareMap;
        public static bool IsSharingMap() { return shareMap.Value; }
    }

    public static class ExplorationMapSync
    {
        internal static bool receiving;

        /// <summary>On each new connection the server listens for explored pixels, a client for shared ones.</summary>
        static void RegisterRpcs(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer()) peer.m_rpc.Register<int, int>("ServerSideMapReborn.OnClientExplore", OnClientExplore);
            else peer.m_rpc.Register<ZPackage>("ServerSideMapReborn.OnReceiveMapData", ExplorationDatabase.OnReceiveMapData);
        }

        /// <summary>A client that explores a new pixel of its map tells the server.</summary>
        static void SendExplored(int x, int y, bool __result)
        {
            if (!__result || receiving || ZNet.instance.IsServer() || !Store.IsSharingMap()) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.m_server) peer.m_rpc.Invoke("ServerSideMapReborn.OnClientExplore", x, y);
        }

        /// <summary>The server marks the pixel and sends a new one on to the other peers.</summary>
        public static void OnClientExplore(ZRpc rpc, int x, int y)
        {
            if (!ExplorationDatabase.Explore(x, y) || !Store.IsSharingMap()) return;
            var pkg = new ZPackage();
            pkg.Write(x);
            pkg.Write(y);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.m_rpc != rpc) peer.m_rpc.Invoke("ServerSideMapReborn.OnReceiveMapData", pkg);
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

        /// <summary>Marks a pixel explored; true when it was not before.</summary>
        public static bool Explore(int x, int y)
        {
            if (explored[x + y * MapSize]) return false;
            explored[x + y * MapSize] = true;
            return true;
        }

        /// <summary>A client shows a pixel (x, y) that another player explored on its map.</summary>
        public static void OnReceiveMapData(ZRpc rpc, ZPackage pkg)
        {
            pkg.SetPos(0);
            ExplorationMapSync.receiving = true;
            try { Minimap.instance.Explore(pkg.ReadInt(), pkg.ReadInt()); }
            finally { ExplorationMapSync.receiving = false; }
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
