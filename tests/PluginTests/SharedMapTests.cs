/*
 * Checks ServerSideMapReborn's shared exploration map as run in this profile. It covers where the
 * explored map file sits beside a world, how empty or damaged files load and save, how peers that
 * said hello exchange pixels in batches while a legacy peer gets them one by one, which pixel
 * batches are rejected, and the periodic connection line in the log. Play switches the process
 * between server and client, and Connect builds loopback peer pairs.
 */
using System.IO;
using HarmonyLib;
using ServerSideMapReborn;
using UnityEngine;
using Xunit;

public class SharedMapTests
{
    /// <summary>
    /// RPC names for a client's explored pixel going up and for map data sent down.
    /// </summary>
    const string Up = "ServerSideMapReborn.OnClientExplore", Down = "ServerSideMapReborn.OnReceiveMapData";
    public SharedMapTests() { Game.Start(); }

    /// <summary>
    /// Without a world, each call makes a new local world named Example with ID 1.
    /// </summary>
    static void Play(bool server, World world = null) { ZNet.SetServer(server, world ?? new World("Example", 1L, FileHelpers.FileSource.Local)); }
    /// <summary>
    /// Returns the current explored map as bytes.
    /// </summary>
    static byte[] Map() { return ExplorationDatabase.GetMapData().GetArray(); }

    /// <summary>Joins a server's peer to a client's; the client's end plays here unless it is a legacy client.</summary>
    static ZNetPeer[] Connect(bool clientHere)
    {
        // pair[0] is the server's end of the loopback. The client's end is added with the process
        // briefly a client, and the process is then made a server again.
        ZLoopbackSocket[] ends = ZLoopbackSocket.Pair();
        ZNetPeer[] pair = { new ZNetPeer(ends[0], false) { m_uid = 2L }, new ZNetPeer(ends[1], true) { m_uid = 1L } };
        ZNet.instance.OnNewConnection(pair[0]);
        if (clientHere) { Play(false); ZNet.instance.OnNewConnection(pair[1]); Play(true); }
        return pair;
    }

    [Fact]
    public void TheExploredMapIsKeptBesideTheWorld()
    {
        // A cloud world's file goes in a ServerSideMapCloud folder under the local root, named by
        // the world ID, 42.
        string root = SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Local), cloud = Path.Combine(root, "ServerSideMapCloud", "42.mod.serversidemap.explored");
        // The start-up world's map was loaded from beside Example in the local root.
        Assert.Contains("Exploration sidecar loaded: " + Path.Combine(root, "Example.mod.serversidemap.explored"), Plugins.Log);
        Play(true, new World("Shared", 42L, FileHelpers.FileSource.Cloud));
        var load = AccessTools.Method(typeof(ZNet), "LoadWorld");
        // Pixels explored before a load with no file are dropped, and the default map is left.
        ExplorationDatabase.Explore(3, 3);
        load.Invoke(ZNet.instance, null);
        byte[] empty = Map();
        Assert.Equal(ExplorationDatabase.Default().GetArray(), empty);
        ExplorationDatabase.Explore(5, 7);
        // Saving writes the current map to the cloud path.
        ZNet.instance.SaveWorld(true);
        byte[] saved = File.ReadAllBytes(cloud);
        Assert.Equal(Map(), saved);
        Assert.NotEqual(empty, saved);
        ExplorationDatabase.SetMapData(ExplorationDatabase.Default());
        load.Invoke(ZNet.instance, null);
        Assert.Equal(saved, Map());
        // An empty file also loads as the default map.
        File.WriteAllBytes(cloud, new byte[0]);
        load.Invoke(ZNet.instance, null);
        Assert.Equal(empty, Map());
        File.WriteAllBytes(cloud, new byte[] { 1, 2, 3 }); // damaged: loads as empty, and the save keeps the file
        load.Invoke(ZNet.instance, null);
        Assert.Equal(empty, Map());
        ExplorationDatabase.Explore(5, 7);
        ZNet.instance.SaveWorld(true);
        // The save left the damaged bytes as they were.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(cloud));
        File.Delete(cloud);
        load.Invoke(ZNet.instance, null);
        // No file named after the world is made in the cloud save root.
        Assert.False(File.Exists(Path.Combine(SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Cloud), "Shared.mod.serversidemap.explored")));
        // Returns to a new local server world for later cases.
        Play(true);
    }

    [Fact]
    public void PeersThatSaidHelloExchangeExploredPixelsInBatches()
    {
        Minimap map = Host.Wake<Minimap>("Minimap");
        ZNetPeer[] pair = Connect(true), legacy = Connect(false);
        int old = 0;
        legacy[1].m_rpc.Register<ZPackage>(Down, (rpc, p) => old++);
        // Two 0.2 s frames let the hellos be exchanged.
        EngineLoop.Frames(2, 0.2f); // hellos
        Play(false);
        // 300 pixels on row 9 are explored while the process is a client.
        for (int x = 0; x < 300; x++) map.Explore(x, 9);
        Assert.Equal(0, pair[1].m_socket.GetSendQueueSize()); // queued for a batch
        Play(true);
        EngineLoop.Frames(2, 0.2f);
        legacy[1].m_rpc.Update();
        Assert.Equal(300, old); // the server marked and sent on each pixel, per pixel to the legacy peer
        // The server already holds pixel 299,9, so Explore returns false.
        Assert.False(ExplorationDatabase.Explore(299, 9));
        // The legacy peer sends pixel 7,11 up. After a frame, the server's queue is empty because
        // the batch went out.
        legacy[1].m_rpc.Invoke(Up, 7, 11); // the server sends it on to the client in a batch
        EngineLoop.Frame(0.2f);
        Assert.Equal(0, pair[0].m_socket.GetSendQueueSize());
        Play(false);
        EngineLoop.Frame(0.2f);
        // The client already received 7,11 through that batch.
        Assert.False(map.Explore(7, 11));
        map.Explore(8, 11); // queued, flushed before shutdown
        ZNet.instance.Shutdown(false);
        Play(true);
        // The first int the server end receives is the hash of the batch RPC name.
        Assert.Equal("FourPlayerLocalFixes.MapBatch1".GetStableHashCode(), pair[0].m_socket.Recv().ReadInt());
    }

    [Fact]
    public void MalformedBatchesAreDropped()
    {
        int[] values;
        // The first int is the count, and values from 0 to 4194303 (2^22 − 1) are accepted.
        Assert.True(ProfileNetworkRepairs.TryDecodePixels(Batch(2, 0, 4194303), out values));
        Assert.Equal(new[] { 0, 4194303 }, values);
        // A count that doesn't match the values, 4194304, or -1 makes the batch rejected.
        Assert.False(ProfileNetworkRepairs.TryDecodePixels(Batch(3, 5, 6), out values));
        Assert.False(ProfileNetworkRepairs.TryDecodePixels(Batch(1, 5, 6), out values));
        Assert.False(ProfileNetworkRepairs.TryDecodePixels(Batch(1, 4194304), out values));
        Assert.False(ProfileNetworkRepairs.TryDecodePixels(Batch(1, -1), out values));
    }

    /// <summary>
    /// Writes the ints in order. The decoder reads the first int as the count.
    /// </summary>
    static ZPackage Batch(params int[] data)
    {
        var pkg = new ZPackage();
        foreach (int i in data) pkg.Write(i);
        return pkg;
    }

    [Fact]
    public void ConnectionDiagnosticsCountPickupRequestsEveryThirtySeconds()
    {
        // 160 frames of 0.2 s make 32 s, past one 30 s interval.
        Connect(true);
        EngineLoop.Frames(160, 0.2f);
        ItemDrop item = Host.Wake<ItemDrop>("Wood");
        // Two ownership requests made between intervals.
        item.RPC_RequestOwn(5L);
        item.RPC_RequestOwn(6L);
        int from = Plugins.Log.Length;
        EngineLoop.Frames(160, 0.2f);
        ZNet.instance.Shutdown(false);
        string log = Plugins.Log.Substring(from);
        // The line covers both connected peers and counts both requests.
        Assert.Contains("Network interval: peers=2, maxPingMs=0, minQuality=1.000", log);
        Assert.Contains("incomingPickupRequests=2,", log);
    }
}
