/*
 * Installs Harmony patches that skip repeated config rewrites after file reloads, batch shared-map
 * exploration pixels between peers, and count traffic for a periodic log. Exploration calls caught
 * in ZRpc.Invoke are queued per connection in PeerState. Tick, driven each frame by
 * ProfileNetworkLoop, runs at most every 0.1 s: it handshakes with each ready peer and flushes the
 * queues, either as one batch message or as the original per-pixel calls. Batches go only to peers
 * that answered the hello, so peers without this code keep getting the old messages. All state is
 * static and shared by the patches, the loop component and shutdown handling.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;

public static class ProfileNetworkRepairs
{
    /// <summary>
    /// Per-connection map state. Seen holds the same indexes as Pending, so a pixel that is already
    /// waiting is not queued twice; Flush empties both together.
    /// </summary>
    private sealed class PeerState
    {
        public bool HelloSent;
        public bool Supported;
        public readonly Queue<int> Pending = new Queue<int>();
        public readonly HashSet<int> Seen = new HashSet<int>();
    }

    /// <summary>
    /// Keyed by connection. RegisterPeer adds entries, and Tick removes them once the connection
    /// closes or leaves the peer list.
    /// </summary>
    private static readonly Dictionary<ZRpc, PeerState> states = new Dictionary<ZRpc, PeerState>();
    private const string Hello = "FourPlayerLocalFixes.MapHello1";
    private const string Batch = "FourPlayerLocalFixes.MapBatch1";
    private const string Up = "ServerSideMapReborn.OnClientExplore";
    private const string Down = "ServerSideMapReborn.OnReceiveMapData";
    /// <summary>
    /// A batch carries at most 256 pixel indexes. A peer queue holds at most 8192, and pixels
    /// beyond that are sent unbatched.
    /// </summary>
    private const int MaxBatch = 256, MaxPending = 8192;
    private static ManualLogSource log;
    private static ConfigEntry<bool> batching, diagnostics, reloadLoop;
    private static Func<bool> sharing;
    private static Action<ZRpc, int, int> receiveUp;
    private static Action<ZRpc, ZPackage> receiveDown;
    /// <summary>
    /// flushing is true while Flush replays pixels through ZRpc.Invoke, so QueueMap lets those
    /// calls through instead of queueing them again.
    /// </summary>
    private static bool mapInstalled, flushing;
    private static float nextTick, nextReport;
    private static long points, packets, pickups, reloadWritesSkipped;
    private static int peakQueue;

    /// <summary>
    /// Binds the settings and patches the config writers first. Map batching is added only when the
    /// map plugin with the exact version is loaded and every reflected method resolves. If any step
    /// throws, mapInstalled stays false, so hooks that were already patched return early.
    /// </summary>
    public static void Install(BaseUnityPlugin plugin, Harmony h)
    {
        log = BepInEx.Logging.Logger.CreateLogSource("4P Network Repairs");
        reloadLoop = plugin.Config.Bind("Optimizations", "Stop Config Reload Save Loops", true,
            "Audited AzuCraftyBoxes 1.8.28 and TouchGrass 1.0.7: do not rewrite the same config after a file-watcher reload. Normal setting saves and runtime reloads remain enabled.");
        batching = plugin.Config.Bind("Network", "Batch Shared Map Exploration", true,
            "Bundle map exploration pixels every 0.1 seconds only after the other peer acknowledges support. Pins, explored area, initial map transfer and saves remain unchanged. Legacy peers use the old messages.");
        diagnostics = plugin.Config.Bind("Network", "Log Connection Diagnostics", true,
            "Every 30 seconds during multiplayer, log aggregate ping, connection quality, queue peaks and map message counts. No addresses, names or account identifiers are recorded.");
        PatchConfigWriter(h, "Azumatt.AzuCraftyBoxes", new Version(1, 8, 28), "SaveWithRespectToConfigSet");
        PatchConfigWriter(h, "sighsorry.TouchGrass", new Version(1, 0, 7), "PersistConfig");

        PluginInfo map;
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("local.valheim.serversidemapreborn", out map)
            && map.Metadata.Version == new Version(0, 1, 1))
        {
            try
            {
                Assembly a = map.Instance.GetType().Assembly;
                // A missing type makes GetType throw, and a missing method makes CreateDelegate
                // throw; the catch below reports either one.
                sharing = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),
                    AccessTools.Method(a.GetType("ServerSideMapReborn.Store", true), "IsSharingMap", Type.EmptyTypes));
                receiveUp = (Action<ZRpc, int, int>)Delegate.CreateDelegate(typeof(Action<ZRpc, int, int>),
                    AccessTools.Method(a.GetType("ServerSideMapReborn.ExplorationMapSync", true), "OnClientExplore", new[] { typeof(ZRpc), typeof(int), typeof(int) }));
                receiveDown = (Action<ZRpc, ZPackage>)Delegate.CreateDelegate(typeof(Action<ZRpc, ZPackage>),
                    AccessTools.Method(a.GetType("ServerSideMapReborn.ExplorationDatabase", true), "OnReceiveMapData", new[] { typeof(ZRpc), typeof(ZPackage) }));
                h.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection", new[] { typeof(ZNetPeer) }),
                    postfix: new HarmonyMethod(typeof(ProfileNetworkRepairs), "RegisterPeer"));
                h.Patch(AccessTools.Method(typeof(ZRpc), "Invoke", new[] { typeof(string), typeof(object[]) }),
                    prefix: new HarmonyMethod(typeof(ProfileNetworkRepairs), "QueueMap"));
                h.Patch(AccessTools.Method(typeof(ZNet), "Shutdown", new[] { typeof(bool) }),
                    prefix: new HarmonyMethod(typeof(ProfileNetworkRepairs), "BeforeShutdown"));
                mapInstalled = true;
                log.LogInfo("Negotiated shared-map batching installed; legacy peers remain compatible.");
            }
            catch (Exception e) { log.LogWarning("Map batching not enabled: " + e.Message); }
        }
        h.Patch(AccessTools.Method(typeof(ItemDrop), "RPC_RequestOwn", new[] { typeof(long) }),
            prefix: new HarmonyMethod(typeof(ProfileNetworkRepairs), "CountPickupRequest"));
        // Adds the component whose Update drives Tick and whose destruction clears the state.
        plugin.gameObject.AddComponent<ProfileNetworkLoop>();
    }

    /// <summary>
    /// Patches only the exact version given. The target must be an instance method with a bool
    /// parameter whose body makes exactly one ConfigFile.Save call, because the transpiler relies
    /// on argument 1 being that bool.
    /// </summary>
    private static void PatchConfigWriter(Harmony h, string guid, Version version, string name)
    {
        PluginInfo info;
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info) || info.Metadata.Version != version) return;
        try
        {
            MethodInfo target = AccessTools.Method(info.Instance.GetType(), name, new[] { typeof(bool) });
            MethodInfo save = AccessTools.Method(typeof(ConfigFile), "Save", Type.EmptyTypes);
            if (target == null || target.IsStatic || PatchProcessor.GetOriginalInstructions(target).Count(x => x.Calls(save)) != 1)
                throw new InvalidOperationException("Unexpected config writer body");
            h.Patch(target, transpiler: new HarmonyMethod(typeof(ProfileNetworkRepairs), "NoReloadRewrite"));
            log.LogInfo("Stopped self-triggered config save/reload loop for " + guid + " " + version + ".");
        }
        catch (Exception e) { log.LogWarning("Config reload loop fix not applied to " + guid + ": " + e.Message); }
    }

    /// <summary>
    /// Turns the single config.Save() into SaveUnlessReload(config, arg1). The ConfigFile is
    /// already on the stack, so pushing argument 1 (argument 0 is this) and switching to a static
    /// call supplies both parameters. Labels and exception blocks move to the pushed instruction,
    /// so branches still land before the argument.
    /// </summary>
    public static IEnumerable<CodeInstruction> NoReloadRewrite(IEnumerable<CodeInstruction> source)
    {
        List<CodeInstruction> code = source.ToList();
        MethodInfo save = AccessTools.Method(typeof(ConfigFile), "Save", Type.EmptyTypes);
        if (code.Count(x => x.Calls(save)) != 1) throw new InvalidOperationException("Config Save call count changed");
        foreach (CodeInstruction ins in code)
        {
            if (ins.Calls(save))
            {
                CodeInstruction marker = new CodeInstruction(OpCodes.Ldarg_1);
                marker.labels.AddRange(ins.labels); ins.labels.Clear();
                marker.blocks.AddRange(ins.blocks); ins.blocks.Clear();
                yield return marker;
                ins.opcode = OpCodes.Call;
                ins.operand = AccessTools.Method(typeof(ProfileNetworkRepairs), "SaveUnlessReload");
            }
            yield return ins;
        }
    }

    public static void SaveUnlessReload(ConfigFile config, bool reload)
    {
        // Skips the write only when the caller passed true and the setting is on. Each skip is
        // counted for the diagnostic log.
        if (reload && reloadLoop.Value) reloadWritesSkipped++;
        else config.Save();
    }

    public static void CountPickupRequest() { pickups++; }

    /// <summary>
    /// Tick also calls this for ready peers that have no state, because the postfix only sees
    /// connections made after patching. Any earlier state for the same connection is replaced.
    /// </summary>
    public static void RegisterPeer(ZNetPeer peer)
    {
        if (!mapInstalled || peer == null || peer.m_rpc == null) return;
        ZRpc rpc = peer.m_rpc;
        states[rpc] = new PeerState();
        rpc.Register<int>(Hello, ReceiveHello);
        rpc.Register<ZPackage>(Batch, ReceiveBatch);
    }

    /// <summary>
    /// True only when the connection is open and belongs to a peer in ZNet's list that reports
    /// ready.
    /// </summary>
    private static bool Ready(ZRpc rpc)
    {
        if (ZNet.instance == null || rpc == null || !rpc.IsConnected()) return false;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.m_rpc == rpc) return peer.IsReady();
        return false;
    }

    private const int MapPixelLimit = 4194304;

    /// <summary>
    /// Marks the peer as supporting batches on version 1 or 2. Each side sends 1 from Tick, and a 1
    /// is answered with 2. A 2 gets no reply, so the exchange ends after one round.
    /// </summary>
    public static void ReceiveHello(ZRpc rpc, int version)
    {
        PeerState state; if (!Ready(rpc) || !states.TryGetValue(rpc, out state) || (version != 1 && version != 2)) return;
        state.Supported = true;
        if (version == 1) rpc.Invoke(Hello, 2);
    }

    /// <summary>
    /// Harmony prefix on ZRpc.Invoke. Returning false drops the original call, because the pixel
    /// was queued or is already pending; returning true sends it unchanged. Clients queue
    /// exploration calls carrying two ints, and the server queues map packages of exactly 8 bytes.
    /// Coordinates pack as x + y * 2048, so x=5, y=3 becomes 6149.
    /// </summary>
    public static bool QueueMap(ZRpc __instance, string method, object[] parameters)
    {
        if (flushing || !mapInstalled || !batching.Value || !sharing() || (method != Up && method != Down)) return true;
        PeerState state; if (!states.TryGetValue(__instance, out state) || !state.Supported || !Ready(__instance)) return true;
        int x, y;
        if (method == Up)
        {
            if (ZNet.instance.IsServer() || parameters == null || parameters.Length != 2 || !(parameters[0] is int) || !(parameters[1] is int)) return true;
            x = (int)parameters[0]; y = (int)parameters[1];
        }
        else
        {
            if (!ZNet.instance.IsServer() || parameters == null || parameters.Length != 1) return true;
            ZPackage package = parameters[0] as ZPackage;
            if (package == null || package.Size() != 8) return true;
            byte[] b = package.GetArray(); x = BitConverter.ToInt32(b, 0); y = BitConverter.ToInt32(b, 4);
        }
        // Out-of-range coordinates go through unbatched, because the packing assumes a 2048-wide
        // grid.
        if (x < 0 || y < 0 || x >= 2048 || y >= 2048) return true;
        int index = x + y * 2048;
        if (state.Seen.Contains(index)) return false;
        // When the queue is full, the pixel is sent the old way rather than dropped.
        if (state.Pending.Count >= MaxPending) return true;
        state.Seen.Add(index); state.Pending.Enqueue(index); points++;
        return false;
    }

    /// <summary>
    /// Sends up to budget messages, each taking up to 256 queued pixels, so Tick's budget of 4
    /// moves up to 1024 pixels per run. A supporting peer gets one Batch package holding the count
    /// and then the indexes. Other peers get one legacy call per pixel: an 8-byte package from the
    /// server, or two ints from a client.
    /// </summary>
    private static void Flush(ZRpc rpc, PeerState state, int budget)
    {
        if (!Ready(rpc)) return;
        while (state.Pending.Count > 0 && budget-- > 0)
        {
            int count = Math.Min(MaxBatch, state.Pending.Count);
            if (state.Supported && batching.Value)
            {
                ZPackage package = new ZPackage(); package.Write(count);
                for (int i = 0; i < count; i++)
                {
                    int index = state.Pending.Dequeue(); state.Seen.Remove(index); package.Write(index);
                }
                rpc.Invoke(Batch, package); packets++;
            }
            else
            {
                // Makes the replayed Invoke calls pass through QueueMap instead of being queued
                // again. The finally clears the flag even if a send throws.
                flushing = true;
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        int index = state.Pending.Dequeue(); state.Seen.Remove(index);
                        // Reverses the packing: 6149 % 2048 = 5 and 6149 / 2048 = 3.
                        int x = index % 2048, y = index / 2048;
                        if (ZNet.instance.IsServer()) { ZPackage p = new ZPackage(); p.Write(x); p.Write(y); rpc.Invoke(Down, p); }
                        else rpc.Invoke(Up, x, y);
                    }
                }
                finally { flushing = false; }
            }
        }
    }

    /// <summary>
    /// Unpacks a received batch and gives each pixel to the map plugin's own handler, as if it had
    /// come as a legacy message. The server calls its client-exploration handler, and a client
    /// rebuilds the 8-byte package for its map-data handler. Nothing happens unless the sender
    /// already has Supported state and the whole batch validates.
    /// </summary>
    public static void ReceiveBatch(ZRpc rpc, ZPackage p)
    {
        PeerState state; if (!mapInstalled || !Ready(rpc) || !sharing() || !states.TryGetValue(rpc, out state) || !state.Supported || p == null) return;
        int[] values; if (!TryDecodePixels(p, out values)) return;
        bool server = ZNet.instance.IsServer();
        for (int i = 0; i < values.Length; i++)
        {
            int x = values[i] % 2048, y = values[i] / 2048;
            if (server) receiveUp(rpc, x, y);
            else { ZPackage q = new ZPackage(); q.Write(x); q.Write(y); receiveDown(rpc, q); }
        }
    }

    /// <summary>
    /// Accepts a package only when its size matches its leading count exactly. For count 3 the size
    /// must be 4 + 3 * 4 = 16 bytes, and the largest allowed is 4 + 256 * 4 = 1028. Each index must
    /// be below 4194304, which is 2048 * 2048. Any bad value rejects the whole batch and leaves
    /// values null.
    /// </summary>
    public static bool TryDecodePixels(ZPackage p, out int[] values)
    {
        values = null;
        if (p == null) return false;
        long length = p.Size();
        if (length < 8 || length > 4 + (long)MaxBatch * 4 || length % 4 != 0) return false;
        // Reads from the start, wherever the position was left.
        p.SetPos(0);
        int count = p.ReadInt();
        if (count < 1 || count > MaxBatch || length != 4 + (long)count * 4) return false;
        int[] decoded = new int[count];
        for (int i = 0; i < count; i++)
        {
            decoded[i] = p.ReadInt();
            if (decoded[i] < 0 || decoded[i] >= MapPixelLimit) return false;
        }
        values = decoded;
        return true;
    }

    /// <summary>
    /// Called each frame but runs at most every 0.1 s of real time. It first drops state for
    /// connections that closed or left the peer list. Then, for each ready peer, it registers the
    /// peer if needed, sends the hello once, flushes up to 4 batches and gathers diagnostics.
    /// </summary>
    public static void Tick()
    {
        float now = Time.realtimeSinceStartup; if (now < nextTick) return; nextTick = now + .1f;
        // Without a network instance there are no peers, so all state is dropped.
        if (ZNet.instance == null) { states.Clear(); return; }
        List<ZNetPeer> peers = ZNet.instance.GetPeers();
        foreach (ZRpc stale in states.Keys.ToArray()) if (!stale.IsConnected() || !peers.Any(p => p.m_rpc == stale)) states.Remove(stale);
        int active = 0, maxPing = 0, maxQueue = 0; float minQuality = 1, inSum = 0, outSum = 0;
        foreach (ZNetPeer peer in peers)
        {
            if (!peer.IsReady()) continue;
            active++;
            if (mapInstalled)
            {
                PeerState state; if (!states.TryGetValue(peer.m_rpc, out state)) { RegisterPeer(peer); state = states[peer.m_rpc]; }
                if (!state.HelloSent) { state.HelloSent = true; peer.m_rpc.Invoke(Hello, 1); }
                Flush(peer.m_rpc, state, 4);
            }
            // The send-queue peak is tracked on every run. Ping, quality and rates are sampled
            // only on the run that writes the report.
            int queue = peer.m_socket.GetSendQueueSize(); maxQueue = Math.Max(maxQueue, queue);
            if (diagnostics.Value && now >= nextReport)
            {
                float a, b, ain, aout; int ping;
                peer.m_socket.GetConnectionQuality(out a, out b, out ping, out aout, out ain);
                maxPing = Math.Max(maxPing, ping);
                minQuality = Math.Min(minQuality, Math.Min(a, b)); inSum += ain; outSum += aout;
            }
        }
        peakQueue = Math.Max(peakQueue, maxQueue);
        if (active > 0 && diagnostics.Value && now >= nextReport)
        {
            log.LogInfo(string.Format("Network interval: peers={0}, maxPingMs={1}, minQuality={2:F3}, outKBps={3:F1}, inKBps={4:F1}, sendQueuePeak={5}, mapPixels={6}, mapBatches={7}, incomingPickupRequests={8}, reloadRewritesSkipped={9}",
                active, maxPing, minQuality, outSum / 1024f, inSum / 1024f, peakQueue, points, packets, pickups, reloadWritesSkipped));
            // The counters reset after each report, so each log line covers about the last 30
            // seconds.
            nextReport = now + 30; peakQueue = 0; pickups = packets = points = reloadWritesSkipped = 0;
        }
    }

    /// <summary>
    /// Harmony prefix on ZNet.Shutdown. It gives each peer a final flush of up to 32 batches (8192
    /// pixels, the queue limit) while connections may still be ready, then forgets all state.
    /// </summary>
    public static void BeforeShutdown()
    {
        foreach (KeyValuePair<ZRpc, PeerState> item in states.ToArray()) Flush(item.Key, item.Value, 32);
        states.Clear();
    }

    /// <summary>
    /// Runs when the loop component is destroyed. With mapInstalled false, the queueing,
    /// registration and batch-receive hooks return early from then on.
    /// </summary>
    public static void Clear() { states.Clear(); mapInstalled = false; }
}

/// <summary>
/// Gives the static repairs a per-frame update and a teardown signal.
/// </summary>
public sealed class ProfileNetworkLoop : MonoBehaviour
{
    private void Update() { ProfileNetworkRepairs.Tick(); }
    private void OnDestroy() { ProfileNetworkRepairs.Clear(); }
}
