// Stand-in for the game's networking and world records: ZPackage, ZRpc, ZNet, ZNetPeer, ZSocket, ZNetView, ZDO, ZDOID, ZDOMan, ZDOVars, ZNetScene (the world's save and load are in NetWorld.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>A byte buffer that values are written to and read back from in order.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(ZPackage data) => Write(data.GetArray());

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();

    /// <summary>Writes one RPC argument by its runtime type.</summary>
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte[] bytes: Write(bytes); break;
            case ZPackage p: Write(p); break;
            case ZDOID id: Write(id); break;
            case Vector3 v: Write(v); break;
            case Quaternion q: Write(q); break;
            default: throw new ArgumentException("Unsupported RPC argument type " + value?.GetType());
        }
    }

    /// <summary>Reads one RPC argument of a known type.</summary>
    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        throw new ArgumentException("Unsupported RPC argument type " + type);
    }
}

/// <summary>A connection's byte pipe; ZRpc sends its packages through it and ZNet takes the received ones from it.</summary>
public interface ISocket
{
    void Send(ZPackage pkg);

    /// <summary>The next received package, or null when none is waiting.</summary>
    ZPackage Recv();

    bool IsConnected();

    void Close();
}

/// <summary>
/// A TCP connection: packages go out length-prefixed, in order. A reader thread only queues what
/// arrives; ZNet takes it from the queue on the game thread.
/// </summary>
public class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private volatile bool m_connected = true;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        new Thread(Receive) { IsBackground = true, Name = "ZSocket" }.Start();
    }

    /// <summary>Connects to a server on this machine.</summary>
    public static ZSocket Connect(int port)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        return new ZSocket(client);
    }

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        byte[] data = pkg.GetArray();
        byte[] frame = new byte[data.Length + 4];
        BitConverter.TryWriteBytes(frame, data.Length);
        data.CopyTo(frame, 4);
        try
        {
            m_stream.Write(frame, 0, frame.Length);
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            m_connected = false;
        }
    }

    public ZPackage Recv() => m_received.TryDequeue(out ZPackage pkg) ? pkg : null;

    /// <summary>False once the other side has gone; what it sent before that is still queued.</summary>
    public bool IsConnected() => m_connected;

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }

    private void Receive()
    {
        byte[] header = new byte[4];
        try
        {
            while (Fill(header))
            {
                int length = BitConverter.ToInt32(header, 0);
                if (length < 0) break;
                byte[] data = new byte[length];
                if (!Fill(data)) break;
                m_received.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
        }
        m_connected = false;
    }

    /// <summary>Reads exactly the buffer's length; false when the stream ends first.</summary>
    private bool Fill(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            n = m_stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
        }
        return true;
    }
}

/// <summary>Named remote calls over one connection: Invoke packs the name and arguments, HandlePackage calls the registered handler.</summary>
public class ZRpc : IDisposable
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, (Type[] Args, Action<ZRpc, ZPackage> Call)> m_functions = new Dictionary<int, (Type[], Action<ZRpc, ZPackage>)>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public void Register(string name, Action<ZRpc> f)
        => m_functions[name.GetStableHashCode()] = (new Type[0], (rpc, pkg) => f(rpc));

    public void Register<T>(string name, Action<ZRpc, T> f)
        => m_functions[name.GetStableHashCode()] = (new[] { typeof(T) }, (rpc, pkg) => f(rpc, (T)pkg.ReadObject(typeof(T))));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object parameter in parameters) pkg.WriteObject(parameter);
        m_socket?.Send(pkg);
    }

    /// <summary>Runs the handler a received package names; unknown names are ignored.</summary>
    public void HandlePackage(ZPackage pkg)
    {
        pkg.SetPos(0);
        int hash = pkg.ReadInt();
        if (m_functions.TryGetValue(hash, out var function)) function.Call(this, pkg);
    }

    public void Dispose()
    {
        m_functions.Clear();
    }
}

/// <summary>A connected peer: its RPC channel and who it is.</summary>
public class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public string m_playerName = "";
    public long m_playerID;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_publicRefPos;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0;

    public void Dispose()
    {
        m_rpc.Dispose();
        m_socket?.Close();
    }
}

/// <summary>
/// The session: server or client, its peers and the world clock. A local world is a server with
/// no peers; OpenServer lets players on this machine join it, Connect joins another's as a client.
/// </summary>
public partial class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
        public long m_userId;
    }

    public static ZNet instance;
    private static long m_uid;

    public bool m_isServer = true;
    public World m_world;
    private double m_netTime = 2040.0;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private ZDOMan m_zdoMan;
    private TcpListener m_listener;
    private float m_periodicTimer;

    private void Awake()
    {
        instance = this;
        m_uid = Math.Abs(Guid.NewGuid().GetHashCode()) + 1L;
        m_zdoMan = new ZDOMan(m_uid);
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers) peer.Dispose();
        m_peers.Clear();
        m_zdoMan?.ShutDown();
        if (instance == this) instance = null;
    }

    /// <summary>Advances the world clock, takes new connections and received packages, drops peers that went, and refreshes the player list.</summary>
    private void Update()
    {
        m_netTime += Time.deltaTime;
        while (m_listener != null && m_listener.Pending()) OnNewConnection(new ZNetPeer(new ZSocket(m_listener.AcceptTcpClient()), false));
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            // Whether it was still open is read first, so what arrived before it closed is handled before it is dropped.
            bool open = peer.m_socket.IsConnected();
            ZPackage pkg;
            while (m_peers.Contains(peer) && (pkg = peer.m_socket.Recv()) != null) peer.m_rpc.HandlePackage(pkg);
            if (!open) Disconnect(peer);
        }
        m_zdoMan.Update();
        // A client's list is the one its server sends.
        if (m_isServer) UpdatePlayerList();
        m_periodicTimer += Time.deltaTime;
        if (m_periodicTimer < 1f) return;
        m_periodicTimer = 0f;
        SendPeriodicData();
    }

    /// <summary>Once a second a client tells the server where its player is, and the server sends its clients the player list.</summary>
    private void SendPeriodicData()
    {
        if (!m_isServer)
        {
            ZNetPeer server = GetServerPeer();
            if (server == null || !server.IsReady() || !Player.m_localPlayer) return;
            var pos = new ZPackage();
            pos.Write(Player.m_localPlayer.transform.position);
            // Players here always share their position with the others.
            pos.Write(true);
            server.m_rpc.Invoke("RefPos", pos);
            return;
        }
        var list = new ZPackage();
        list.Write(m_players.Count);
        foreach (PlayerInfo info in m_players)
        {
            list.Write(info.m_name);
            list.Write(info.m_characterID);
            list.Write(info.m_publicPosition);
            list.Write(info.m_position);
            list.Write(info.m_userId);
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady()) peer.m_rpc.Invoke("PlayerList", list);
        }
    }

    private void RPC_RefPos(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null || !m_isServer) return;
        peer.m_refPos = pkg.ReadVector3();
        peer.m_publicRefPos = pkg.ReadBool();
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        if (m_isServer) return;
        m_players.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            m_players.Add(new PlayerInfo { m_name = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_publicPosition = pkg.ReadBool(), m_position = pkg.ReadVector3(), m_userId = pkg.ReadLong() });
        }
    }

    /// <summary>Opens this world as a server that players on this machine join at the port.</summary>
    public void OpenServer(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    /// <summary>Joins the server at this machine's port as a client: the server's peer is added and the handshake starts.</summary>
    public void Connect(int port)
    {
        m_isServer = false;
        OnNewConnection(new ZNetPeer(ZSocket.Connect(port), true));
    }

    public static long GetUID() => m_uid;

    public bool IsServer() => m_isServer;

    public World GetWorld() => m_world;

    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0;

    public double GetTimeSeconds() => m_netTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public void SetNetTime(double time) => m_netTime = time;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    /// <summary>The server's peer once the handshake has told who it is; calls sent before that would run ahead of the handshake.</summary>
    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        return m_peers.Find(peer => peer.m_server && peer.IsReady());
    }

    public List<PlayerInfo> GetPlayerList() => m_players;

    private void UpdatePlayerList()
    {
        m_players.Clear();
        Player local = Player.m_localPlayer;
        if (local)
        {
            m_players.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_characterID = local.GetZDOID(), m_publicPosition = true, m_position = local.transform.position, m_userId = GetUID() });
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady() && !peer.m_server)
                m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_publicPosition = peer.m_publicRefPos, m_position = peer.m_refPos, m_userId = peer.m_uid });
        }
    }

    /// <summary>A new connection: registers the handshake and, on a client, sends this side's peer info.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("RefPos", RPC_RefPos);
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => m_zdoMan.RPC_ZDOData(peer, pkg));
        peer.m_rpc.Register<ZDOID>("DestroyZDO", (rpc, id) => m_zdoMan.RPC_DestroyZDO(peer, id));
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => RPC_RoutedRPC(pkg));
        if (!m_isServer) SendPeerInfo(peer.m_rpc);
    }

    /// <summary>
    /// Sends an object's call to the host that owns it: straight to it when connected, else
    /// through the server, which passes it on.
    /// </summary>
    internal void RouteRPC(long target, ZDOID id, int methodHash, object[] parameters)
    {
        var args = new ZPackage();
        foreach (object parameter in parameters) args.WriteObject(parameter);
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(target);
        pkg.Write(id);
        pkg.Write(methodHash);
        pkg.Write(args);
        Forward(target, pkg);
    }

    private void Forward(long target, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(target) ?? GetServerPeer();
        if (peer != null && peer.IsReady()) peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    /// <summary>A routed call: run by the object here when this host is its target, else passed on by the server.</summary>
    private void RPC_RoutedRPC(ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        ZDOID id = pkg.ReadZDOID();
        int methodHash = pkg.ReadInt();
        ZPackage args = pkg.ReadPackage();
        if (target != GetUID())
        {
            if (m_isServer) Forward(target, new ZPackage(pkg.GetArray()));
            return;
        }
        ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(id)) : null;
        if (view) view.HandleRoutedRPC(sender, methodHash, args);
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "");
        pkg.Write(Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L);
        pkg.Write(Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None);
        pkg.Write(m_isServer ? GetWorldUID() : 0L);
        pkg.Write(m_isServer ? m_netTime : 0.0);
        rpc.Invoke("PeerInfo", pkg);
    }

    /// <summary>The handshake: learns who the peer is; the server answers with its own info and clock.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_playerID = pkg.ReadLong();
        peer.m_characterID = pkg.ReadZDOID();
        long worldUid = pkg.ReadLong();
        double time = pkg.ReadDouble();
        if (m_isServer) SendPeerInfo(rpc);
        else
        {
            if (m_world != null && worldUid != 0) m_world.m_uid = worldUid;
            m_netTime = time;
        }
    }

    /// <summary>Drops a peer: its channel is closed and it leaves the peer list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.Dispose();
        m_zdoMan.RemovePeer(peer.m_uid);
    }

    /// <summary>Writes the world's records to its file under the save folder.</summary>
    private void SaveWorld(bool sync)
    {
        if (m_world == null || ZDOMan.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(m_netTime);
        ZDOMan.instance.Save(pkg);
        string folder = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, m_world.m_name + ".db"), pkg.GetArray());
    }
}

public class World
{
    public string m_name = "World";
    public long m_uid;
}

/// <summary>The id of a world record: the creating peer and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0U;

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>
/// A world record: an object's prefab, place, owner and named values. Each change raises its
/// revision, so the hosts that hold a copy are sent the newer record.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vectors = new Dictionary<int, Vector3>();

    /// <summary>Raised by every change made here; a received record carries its sender's.</summary>
    internal uint m_dataRevision;

    /// <summary>Set when this host hands its ownership to another, so that change is still sent.</summary>
    internal bool m_handedOver;

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => Change(ref m_position, position);
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => Change(ref m_rotation, rotation);
    public long GetOwner() => m_owner;

    public void SetOwner(long owner)
    {
        if (m_owner == owner) return;
        if (IsOwner()) m_handedOver = true;
        Change(ref m_owner, owner);
    }

    public bool IsOwner() => m_owner == ZNet.GetUID();
    public bool HasOwner() => m_owner != 0L;

    public void Set(int hash, float value) => Change(m_floats, hash, value);
    public void Set(int hash, int value) => Change(m_ints, hash, value);
    public void Set(int hash, long value) => Change(m_longs, hash, value);
    public void Set(int hash, string value) => Change(m_strings, hash, value);
    public void Set(int hash, bool value) => Change(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, Vector3 value) => Change(m_vectors, hash, value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    private void Change<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        m_dataRevision++;
    }

    private void Change<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        values[hash] = value;
        m_dataRevision++;
    }

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_owner);
        pkg.Write(m_floats.Count);
        foreach (var pair in m_floats) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_ints.Count);
        foreach (var pair in m_ints) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_longs.Count);
        foreach (var pair in m_longs) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_strings.Count);
        foreach (var pair in m_strings) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_vectors.Count);
        foreach (var pair in m_vectors) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    /// <summary>Reads what Save wrote after the id, replacing this record's values.</summary>
    internal void Load(ZPackage pkg, uint revision)
    {
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        m_owner = pkg.ReadLong();
        Read(pkg, m_floats, pkg.ReadSingle);
        Read(pkg, m_ints, pkg.ReadInt);
        Read(pkg, m_longs, pkg.ReadLong);
        Read(pkg, m_strings, pkg.ReadString);
        Read(pkg, m_vectors, pkg.ReadVector3);
        m_dataRevision = revision;
        m_handedOver = false;
    }

    private static void Read<T>(ZPackage pkg, Dictionary<int, T> values, Func<T> read)
    {
        values.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            int key = pkg.ReadInt();
            values[key] = read();
        }
    }
}

/// <summary>Hashes of the named values world records carry.</summary>
public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_bodyVelocity = "BodyVelocity".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
}

/// <summary>Holds every world record by id and hands out new ids.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<long, Dictionary<ZDOID, uint>> m_sent = new Dictionary<long, Dictionary<ZDOID, uint>>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public void ShutDown()
    {
        m_objectsByID.Clear();
        if (instance == this) instance = null;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(m_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo) => Destroyed(zdo, 0L);

    /// <summary>Removes the record and sends its destruction to the hosts but the one it came from; so the server passes on what a client destroys.</summary>
    private void Destroyed(ZDO zdo, long from)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady() && peer.m_uid != from) peer.m_rpc.Invoke("DestroyZDO", zdo.m_uid);
    }

    /// <summary>A record another host destroyed: it goes here too, with its object.</summary>
    internal void RPC_DestroyZDO(ZNetPeer peer, ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        if (zdo == null) return;
        ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        Destroyed(zdo, peer.m_uid);
        if (view) ZNetScene.instance.Destroy(view.gameObject);
    }

    /// <summary>Sends the record to every connected host now.</summary>
    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) ForceSendZDO(peer.m_uid, id);
    }

    /// <summary>Sends the record to that host now, whatever it was sent before.</summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZNetPeer peer = ZNet.instance ? ZNet.instance.GetPeer(peerID) : null;
        ZDO zdo = GetZDO(id);
        if (peer == null || !peer.IsReady() || zdo == null) return;
        SendZDOs(peer, new List<ZDO> { zdo });
    }

    /// <summary>
    /// Sends each connected host the records that changed since it was last sent them: those this
    /// host owns or just handed over, and on the server those of other hosts (never back to the
    /// host that owns one).
    /// </summary>
    internal void Update()
    {
        if (ZNet.instance == null) return;
        var handed = new List<ZDO>();
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (!peer.IsReady()) continue;
            Dictionary<ZDOID, uint> sent = Sent(peer.m_uid);
            var changed = new List<ZDO>();
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                bool ours = zdo.IsOwner() || zdo.m_handedOver || ZNet.instance.IsServer() && zdo.GetOwner() != peer.m_uid;
                if (ours && (!sent.TryGetValue(zdo.m_uid, out uint revision) || revision != zdo.m_dataRevision)) changed.Add(zdo);
            }
            if (changed.Count > 0) SendZDOs(peer, changed);
            handed.AddRange(changed.FindAll(zdo => zdo.m_handedOver));
        }
        foreach (ZDO zdo in handed) zdo.m_handedOver = false;
    }

    private Dictionary<ZDOID, uint> Sent(long peer)
    {
        if (!m_sent.TryGetValue(peer, out Dictionary<ZDOID, uint> sent)) m_sent[peer] = sent = new Dictionary<ZDOID, uint>();
        return sent;
    }

    private void SendZDOs(ZNetPeer peer, List<ZDO> zdos)
    {
        Dictionary<ZDOID, uint> sent = Sent(peer.m_uid);
        var pkg = new ZPackage();
        pkg.Write(zdos.Count);
        foreach (ZDO zdo in zdos)
        {
            pkg.Write(zdo.m_dataRevision);
            zdo.Save(pkg);
            sent[zdo.m_uid] = zdo.m_dataRevision;
        }
        peer.m_rpc.Invoke("ZDOData", pkg);
    }

    /// <summary>
    /// Takes records another host sent: a new one is added and its object made; a known one is
    /// replaced unless this host owns it and holds a revision as new.
    /// </summary>
    internal void RPC_ZDOData(ZNetPeer peer, ZPackage pkg)
    {
        Dictionary<ZDOID, uint> sent = Sent(peer.m_uid);
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            uint revision = pkg.ReadUInt();
            ZDOID id = pkg.ReadZDOID();
            ZDO zdo = GetZDO(id);
            bool fresh = zdo == null;
            if (fresh) zdo = new ZDO(id, Vector3.zero);
            else if (zdo.IsOwner() && revision <= zdo.m_dataRevision) zdo = new ZDO(id, Vector3.zero);
            zdo.Load(pkg, revision);
            sent[id] = revision;
            if (!fresh || m_objectsByID.ContainsKey(id)) continue;
            m_objectsByID[id] = zdo;
            if (ZNetScene.instance) ZNetScene.instance.CreateObject(zdo);
        }
    }

    /// <summary>A host that left: the objects it owned that do not persist (its character) go with it.</summary>
    internal void RemovePeer(long peer)
    {
        m_sent.Remove(peer);
        foreach (ZDO zdo in new List<ZDO>(m_objectsByID.Values))
        {
            ZNetView view = zdo.GetOwner() == peer && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view && !view.m_persistent) ZNetScene.instance.Destroy(view.gameObject);
        }
    }

    public void RequestZDO(ZDOID id)
    {
    }

    /// <summary>Records in the zones around a zone: the inner square as near, the ring around it as far.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            int span = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (span <= distance.m_near) sectorObjects.Add(zdo);
            else if (span <= distance.m_far) distantSectorObjects?.Add(zdo);
        }
    }

    public IEnumerable<ZDO> GetPortalList()
    {
        int portal = "portal_wood".GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.GetPrefab() == portal) yield return zdo;
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_nextUid);
        List<ZDO> kept = new List<ZDO>(m_objectsByID.Values).FindAll(Persistent);
        pkg.Write(kept.Count);
        foreach (ZDO zdo in kept) zdo.Save(pkg);
    }
}

public struct SimulationDistance
{
    public int m_near;
    public int m_far;

    public SimulationDistance(int near, int far, bool includeFar)
    {
        m_near = near;
        m_far = far;
    }
}

/// <summary>Ties a world object to its record: creates the record when the object spawns and routes RPCs to it.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>While set, new views get no record (used while prefabs are built).</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent = true;
    private ZDO m_zdo;
    private readonly Dictionary<int, (Type[] Args, Action<long, object[]> Call)> m_functions = new Dictionary<int, (Type[], Action<long, object[]>)>();

    /// <summary>The received record an object made by ZNetScene.CreateObject takes, instead of a new one.</summary>
    internal static ZDO m_initZDO;

    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            ZNetScene.instance.AddInstance(m_zdo, this);
            return;
        }
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Register(string name, Action<long> f)
        => m_functions[name.GetStableHashCode()] = (new Type[0], (sender, args) => f(sender));

    public void Register<T>(string name, Action<long, T> f)
        => m_functions[name.GetStableHashCode()] = (new[] { typeof(T) }, (sender, args) => f(sender, (T)args[0]));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Calls the object's handler on the host that owns it (here, or sent there); the sender is this peer.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        if (m_zdo.IsOwner() || !ZNet.instance) HandleRoutedRPC(ZNet.GetUID(), method.GetStableHashCode(), parameters);
        else ZNet.instance.RouteRPC(m_zdo.GetOwner(), m_zdo.m_uid, method.GetStableHashCode(), parameters);
    }

    /// <summary>A call that came from another host: its arguments are read as the handler takes them.</summary>
    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage args)
    {
        if (!m_functions.TryGetValue(methodHash, out var function)) return;
        function.Call(sender, Array.ConvertAll(function.Args, type => args.ReadObject(type)));
    }

    /// <summary>Runs a registered handler with the caller's id and arguments.</summary>
    public void HandleRoutedRPC(long sender, int methodHash, object[] parameters)
    {
        if (m_functions.TryGetValue(methodHash, out var function)) function.Call(sender, parameters);
    }
}

/// <summary>The prefab table and the live objects of the world, by record.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Index();
        CreateObjects();
    }

    /// <summary>Indexes the prefab lists by name hash; prefabs added after Awake are picked up on the next frame or lookup.</summary>
    private void Index()
    {
        if (m_namedPrefabs.Count == m_prefabs.Count + m_nonNetViewPrefabs.Count) return;
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash)
    {
        Index();
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view ? view.gameObject : null;
    }

    /// <summary>Makes the object of a record another host sent, from its prefab at its place.</summary>
    internal void CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return;
        ZNetView.m_initZDO = zdo;
        try
        {
            UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
    }

    /// <summary>Destroys a world object and its record.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            RemoveInstance(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}
