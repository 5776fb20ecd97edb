// Stand-in for Valheim's network and save layer: ZNet, peers, in-process sockets, ZRpc, ZPackage, ZDOs and worlds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every process (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        // This is not the game's own string hash, so the values here differ from the ones the game
        // computes for the same name. Any hashed key or prefab hash stored here will not match one
        // made by the game.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class FileHelpers
{
    public enum FileSource { Default, Local, Cloud }
}

public static class SaveSystem
{
    /// <summary>Where the game keeps its save data; the host sets it.</summary>
    public static string SaveDataPath = "save";
    public static string GetWorldsSaveRootPath(FileHelpers.FileSource source)
    {
        return Path.Combine(SaveDataPath, source == FileHelpers.FileSource.Cloud ? "worlds" : "worlds_local");
    }
}

public class World
{
    public string m_worldName;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource;
    public World(string name, long uid, FileHelpers.FileSource fileSource) { m_worldName = name; m_uid = uid; m_fileSource = fileSource; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static World m_world;
    private static bool m_isServer = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime;
    public bool m_passwordDialogOpen;

    /// <summary>Set before the ZNet wakes: a server loads this world as it wakes.</summary>
    public static void SetServer(bool server, World world) { m_isServer = server; m_world = world; }

    private void Awake()
    {
        instance = this;
        new ZDOMan();
        if (m_isServer && m_world != null) LoadWorld();
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_rpc.Update();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() { return m_isServer; }
    public static long GetUID() { return ZDOMan.GetSessionID(); }
    public DateTime GetTime() { return new DateTime(2024, 1, 1).AddSeconds(m_netTime); }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public bool InPasswordDialog() { return m_passwordDialogOpen; }

    /// <summary>A peer has connected; the host calls this when it joins two ends.</summary>
    public void OnNewConnection(ZNetPeer peer) { m_peers.Add(peer); }

    private void LoadWorld()
    {
        Directory.CreateDirectory(SaveSystem.GetWorldsSaveRootPath(m_world.m_fileSource));
        System.Console.WriteLine("[Info: Valheim] Load world: " + m_world.m_worldName);
    }

    /// <summary>
    /// The sync argument is ignored and the save always runs at once. Unlike the game, which saves
    /// the world's objects as well as its binary metadata file, this stub writes only a small text
    /// file with the world's name and uid.
    /// </summary>
    public void SaveWorld(bool sync) { SaveWorldThread(); }

    private void SaveWorldThread()
    {
        string root = SaveSystem.GetWorldsSaveRootPath(m_world.m_fileSource);
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, m_world.m_worldName + ".fwl"), m_world.m_worldName + "\n" + m_world.m_uid + "\n");
        System.Console.WriteLine("[Info: Valheim] World saved: " + m_world.m_worldName);
    }

    public void Shutdown(bool save = true)
    {
        if (save && m_isServer && m_world != null) SaveWorld(true);
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
    }
}

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
    void Close();
}

/// <summary>One end of an in-process connection: what one end sends waits at the other until it is received.</summary>
public class ZLoopbackSocket : ISocket
{
    private ZLoopbackSocket m_other;
    private readonly Queue<byte[]> m_inbox = new Queue<byte[]>();
    private bool m_closed;
    private long m_sent, m_received, m_sentAtQuery, m_receivedAtQuery;
    private float m_lastQuery;

    public static ZLoopbackSocket[] Pair()
    {
        var a = new ZLoopbackSocket(); var b = new ZLoopbackSocket();
        a.m_other = b; b.m_other = a;
        return new[] { a, b };
    }

    public bool IsConnected() { return !m_closed && !m_other.m_closed; }
    public void Send(ZPackage pkg)
    {
        if (!IsConnected()) return;
        byte[] data = pkg.GetArray();
        m_other.m_inbox.Enqueue(data);
        m_sent += data.Length;
    }
    public ZPackage Recv()
    {
        if (m_inbox.Count == 0) return null;
        byte[] data = m_inbox.Dequeue();
        m_received += data.Length;
        return new ZPackage(data);
    }
    public int GetSendQueueSize() { return m_other.m_inbox.Sum(d => d.Length); }
    /// <summary>Rates are the bytes moved since the previous query; a loopback has no delay.</summary>
    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = IsConnected() ? 1f : 0f;
        ping = 0;
        float seconds = Math.Max(Time.realtimeSinceStartup - m_lastQuery, 0.001f);
        outByteSec = (m_sent - m_sentAtQuery) / seconds;
        inByteSec = (m_received - m_receivedAtQuery) / seconds;
        m_lastQuery = Time.realtimeSinceStartup; m_sentAtQuery = m_sent; m_receivedAtQuery = m_received;
    }
    public void Close() { m_closed = true; }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_server = server; m_rpc = new ZRpc(socket); }
    /// <summary>A peer is ready once the handshake gave it its id.</summary>
    public bool IsReady() { return m_uid != 0L; }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    public ZRpc(ISocket socket) { m_socket = socket; }
    public bool IsConnected() { return m_socket.IsConnected(); }

    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T))); }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)), (U)Read(pkg, typeof(U))); }

    /// <summary>Sends the call with its parameters to the other end, which runs it when it is updated.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object p in parameters)
        {
            if (p is int i) pkg.Write(i);
            else if (p is long l) pkg.Write(l);
            else if (p is float f) pkg.Write(f);
            else if (p is bool b) pkg.Write(b);
            else if (p is string s) pkg.Write(s);
            else if (p is ZPackage z) pkg.Write(z);
            else throw new ArgumentException("Unsupported RPC parameter " + p);
        }
        m_socket.Send(pkg);
    }

    static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        throw new ArgumentException("Unsupported RPC parameter type " + type);
    }

    /// <summary>Runs the registered handlers of the calls that have arrived.</summary>
    public void Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            Action<ZRpc, ZPackage> f;
            if (m_functions.TryGetValue(pkg.ReadInt(), out f)) f(this, pkg);
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(ReadInt()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public int Size() { return (int)m_stream.Length; }
    public byte[] GetArray() { return m_stream.ToArray(); }
    public void SetPos(int pos) { m_stream.Position = pos; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public static readonly int s_cheated = "cheated".GetStableHashCode();
}

/// <summary>A networked object's data: typed values under hashed names, its owner, place and prefab.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;

    public bool IsValid() { return ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this; }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }
    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; }

    T Get<T>(int hash, T defaultValue) { object value; return m_values.TryGetValue(hash, out value) && value is T typed ? typed : defaultValue; }
    public void Set(int hash, object value) { m_values[hash] = value; }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, ZDOID value) { Set(name.GetStableHashCode(), value); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(hash, defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return Get(name.GetStableHashCode(), defaultValue); }
    public ZDOID GetZDOID(string name) { return Get(name.GetStableHashCode(), ZDOID.None); }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;
    /// <summary>Prefab hashes of portals, which ZNetScene registers.</summary>
    public readonly HashSet<int> m_portalPrefabs = new HashSet<int>();
    /// <summary>ZDOs to be sent to every peer on the next send, whether they changed or not.</summary>
    public readonly List<ZDOID> m_forceSend = new List<ZDOID>();

    public ZDOMan()
    {
        instance = this;
        if (s_sessionID == 0L) s_sessionID = new System.Random().NextInt64(1L, long.MaxValue);
    }

    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { ZDO zdo; return m_objectsByID.TryGetValue(id, out zdo) ? zdo : null; }

    /// <summary>The portal ZDOs, by the zone they stand in.</summary>
    public Dictionary<Vector2i, List<ZDO>> GetPortals()
    {
        var zones = new Dictionary<Vector2i, List<ZDO>>();
        foreach (ZDO zdo in m_objectsByID.Values.Where(z => m_portalPrefabs.Contains(z.GetPrefab())))
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            List<ZDO> list;
            if (!zones.TryGetValue(zone, out list)) zones[zone] = list = new List<ZDO>();
            list.Add(zdo);
        }
        return zones;
    }

    public void ForceSendZDO(ZDOID id) { if (!m_forceSend.Contains(id)) m_forceSend.Add(id); }
}

public static class CheatUtils
{
    /// <summary>Whether cheats were used on the object: the revision they were marked at, when there is one.</summary>
    public static bool IsCheated(ZDO zdo, bool defaultValue)
    {
        long revision = zdo.GetLong(ZDOVars.s_cheated, -1L);
        return revision < 0L ? defaultValue : revision > 0L;
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The ZDO that the next waking view takes, set while an incoming object is created.</summary>
    public static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
    }

    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public ZDO GetZDO() { return m_zdo; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab == null) continue;
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            if (prefab.GetComponent<TeleportWorld>() != null && ZDOMan.instance != null) ZDOMan.instance.m_portalPrefabs.Add(prefab.name.GetStableHashCode());
        }
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { GameObject prefab; return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null; }

    /// <summary>Makes the object of an incoming ZDO from its prefab; its view takes the ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject created = UnityEngine.Object.Instantiate<GameObject>(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return created;
    }
}
