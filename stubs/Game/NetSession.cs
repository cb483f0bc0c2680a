// Stand-in for the game's network session: loopback TCP sockets, named RPCs on a connection, peers, the server's
// player list and admin list, routed RPCs between peers, and the host's network boot and shutdown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Splatform;
using UnityEngine;

/// <summary>One TCP connection: length-prefixed packages. A background thread reads and hands each package to the
/// main thread. The host name is the platform user id the other end sent first.</summary>
public partial class ZSocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly string m_hostName;
    private volatile bool m_connected = true;
    internal bool m_closed;

    private ZSocket(TcpClient client, string hostName)
    {
        m_client = client;
        m_stream = client.GetStream();
        m_hostName = hostName;
    }

    public string GetHostName() => m_hostName;
    public bool IsConnected() => m_connected;

    /// <summary>Sends this side's id and reads the other side's (blocking; background threads only).</summary>
    internal static ZSocket Handshake(TcpClient client, string localId)
    {
        client.NoDelay = true;
        var stream = client.GetStream();
        var hello = new ZPackage();
        hello.Write(localId);
        WriteFrame(stream, hello.GetArray());
        var other = new ZPackage(ReadFrame(stream));
        return new ZSocket(client, other.ReadString());
    }

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        try { lock (m_stream) WriteFrame(m_stream, pkg.GetArray()); }
        catch (Exception) { Close(); }
    }

    /// <summary>Closed from this side: packages still queued for the main thread are dropped.</summary>
    public void Close()
    {
        m_closed = true;
        m_connected = false;
        try { m_client.Close(); } catch (Exception) { }
    }

    /// <summary>Reads packages until the connection ends, then reports the end, both on the main thread.</summary>
    internal void StartReading(Action<ZPackage> onPackage, Action onClosed)
    {
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var pkg = new ZPackage(ReadFrame(m_stream));
                    Engine.RunOnMainThread(() => onPackage(pkg));
                }
            }
            catch (Exception) { }
            m_connected = false;
            Engine.RunOnMainThread(onClosed);
        }) { IsBackground = true, Name = "ZSocket " + m_hostName }.Start();
    }

    private static void WriteFrame(Stream s, byte[] data)
    {
        s.Write(BitConverter.GetBytes(data.Length), 0, 4);
        s.Write(data, 0, data.Length);
        s.Flush();
    }

    private static byte[] ReadFrame(Stream s)
    {
        var len = ReadExactly(s, 4);
        return ReadExactly(s, BitConverter.ToInt32(len, 0));
    }

    private static byte[] ReadExactly(Stream s, int n)
    {
        var buf = new byte[n];
        for (int read = 0; read < n;)
        {
            int r = s.Read(buf, read, n - read);
            if (r <= 0) throw new EndOfStreamException();
            read += r;
        }
        return buf;
    }
}

/// <summary>Named calls over one connection: Invoke sends the name's hash and the arguments, the other side runs the
/// handler registered under that name with the arguments read back in its parameter types.</summary>
public partial class ZRpc
{
    public class RpcMethod
    {
        public delegate void Method(ZRpc rpc);
    }

    private readonly ZSocket m_socket;
    private readonly Dictionary<int, RpcHandler> m_functions = new Dictionary<int, RpcHandler>();

    public ZRpc(ZSocket socket) { m_socket = socket; }

    public ZSocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket.IsConnected();

    public void Register(string name, RpcMethod.Method f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (var p in parameters ?? Array.Empty<object>()) pkg.WriteObject(p);
        m_socket.Send(pkg);
    }

    /// <summary>A package from the other side (main thread).</summary>
    internal void Receive(ZPackage pkg)
    {
        if (!m_socket.m_closed && m_functions.TryGetValue(pkg.ReadInt(), out var f)) f.Call(this, pkg);
    }
}

/// <summary>The other end of a connection: the server on a client, a client on the server.</summary>
public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public long m_uid;
    public bool m_server;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID;

    public ZNetPeer(ZSocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>Ready once its peer info has arrived.</summary>
    public bool IsReady() => m_uid != 0;
}

/// <summary>The network session: listens (--server, --dedicated) or connects (--connect), keeps the peers, the
/// server's player list (sent to clients) and admin list, and drives ZDO replication.</summary>
public partial class ZNet : MonoBehaviour
{
    public struct UserInfo
    {
        public PlatformUserID m_id;
        public string m_displayName;
    }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public static World m_world;
    /// <summary>Raised in OnNewConnection on both ends (ServerSync hooks it).</summary>
    public static event Action<ZNet, ZNetPeer> PeerConnected;

    private static long s_uid;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public List<string> m_adminList = new List<string>();
    internal bool m_shutdown;
    private bool m_isServer, m_isDedicated;
    private TcpListener m_listener;
    private float m_refPosTimer, m_playersTimer;
    private DateTime m_adminListTime;

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZRpc GetServerRPC() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server)?.m_rpc;
    public List<PlayerInfo> GetPlayerList() => m_players;
    private static string AdminListPath => Path.Combine(Host.Root, "adminlist.txt");
    private static string WorldObjectsPath => Path.Combine(Host.Root, "worlds", "World.zdos");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_isServer = Host.Server;
        m_isDedicated = Host.Dedicated;
        s_uid = System.Random.Shared.NextInt64(1, long.MaxValue);
        m_world = m_isServer ? new World("World", Host.Seed) : null;
        new ZDOMan(s_uid);
        if (m_isServer) ZDOMan.instance.Load(WorldObjectsPath);
        new ZRoutedRpc(m_isServer);
        ZoneSystem.instance?.RegisterRPCs();
        if (m_isServer)
        {
            LoadAdminList();
            Listen();
        }
        else Connect();
    }

    private void Start()
    {
        // A listen server's world is up once its objects have started: its player spawns.
        if (m_isServer && !m_isDedicated) Host.SpawnLocalPlayer();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        Shutdown();
        instance = null;
        m_world = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    private void Listen()
    {
        try
        {
            m_listener = new TcpListener(IPAddress.Loopback, Host.Port);
            m_listener.Start();
        }
        catch (Exception e)
        {
            Debug.LogError("Cannot listen on port " + Host.Port + ": " + e.Message);
            return;
        }
        Debug.Log("Server listening on 127.0.0.1:" + Host.Port);
        var listener = m_listener;
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Open(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true, Name = "ZNet listen" }.Start();
    }

    private void Connect()
    {
        string address = Host.ConnectAddress;
        int colon = address.LastIndexOf(':');
        string hostName = colon > 0 ? address.Substring(0, colon) : address;
        int port = colon > 0 ? int.Parse(address.Substring(colon + 1)) : Host.Port;
        new Thread(() =>
        {
            // The server may still be starting: try for half a minute.
            for (int attempt = 0; attempt < 60; attempt++)
            {
                var client = new TcpClient();
                try
                {
                    client.Connect(hostName, port);
                    Open(client);
                    return;
                }
                catch (Exception)
                {
                    client.Dispose();
                    Thread.Sleep(500);
                }
            }
            Engine.RunOnMainThread(() => Debug.LogError("Cannot connect to " + address));
        }) { IsBackground = true, Name = "ZNet connect" }.Start();
    }

    /// <summary>A connection made (background thread): ids exchanged, then the peer joins on the main thread and its
    /// packages follow in order.</summary>
    private void Open(TcpClient client)
    {
        ZSocket socket;
        try { socket = ZSocket.Handshake(client, Host.PlayerId); }
        catch (Exception) { client.Dispose(); return; }
        var peer = new ZNetPeer(socket, !m_isServer);
        Engine.RunOnMainThread(() =>
        {
            if (instance != this || m_shutdown) { socket.Close(); return; }
            m_peers.Add(peer);
            OnNewConnection(peer);
        });
        socket.StartReading(peer.m_rpc.Receive, () =>
        {
            if (instance == this && m_peers.Contains(peer)) Disconnect(peer);
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        Debug.Log((m_isServer ? "New connection from " : "Connected to server ") + peer.m_socket.GetHostName());
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        peer.m_rpc.Register<Vector3, ZDOID>("RefPos", RPC_RefPos);
        ZDOMan.instance.AddPeer(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        PeerConnected?.Invoke(this, peer);
        if (!m_isServer) peer.m_rpc.Invoke("PeerInfo", MyPeerInfo());
    }

    private ZPackage MyPeerInfo()
    {
        var pkg = new ZPackage();
        pkg.Write(s_uid);
        pkg.Write(Host.PlayerName);
        pkg.Write(LocalCharacter(out var pos));
        pkg.Write(pos);
        return pkg;
    }

    /// <summary>The other side's info: on the server, a joining client (answered with the server's own); on a client,
    /// the server's, after which the world is up and the local player spawns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_characterID = pkg.ReadZDOID();
        peer.m_refPos = pkg.ReadVector3();
        Debug.Log("Peer info: " + peer.m_playerName + " (" + peer.m_socket.GetHostName() + ")");
        if (m_isServer)
        {
            rpc.Invoke("PeerInfo", MyPeerInfo());
            SendPlayerList();
        }
        else Host.SpawnLocalPlayer();
    }

    private void RPC_RefPos(ZRpc rpc, Vector3 pos, ZDOID character)
    {
        var peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_refPos = pos;
        peer.m_characterID = character;
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        if (m_isServer) return;
        var players = new List<PlayerInfo>();
        for (int n = pkg.ReadInt(); n > 0; n--)
            players.Add(Info(pkg.ReadString(), pkg.ReadString(), pkg.ReadZDOID(), pkg.ReadVector3()));
        m_players = players;
    }

    /// <summary>The local player's character and position (none on a dedicated server).</summary>
    private static ZDOID LocalCharacter(out Vector3 pos)
    {
        var player = Player.m_localPlayer;
        pos = player != null ? player.transform.position : Vector3.zero;
        var view = player != null ? player.GetComponent<ZNetView>() : null;
        return view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
    }

    private static PlayerInfo Info(string name, string id, ZDOID character, Vector3 pos)
    {
        var info = new PlayerInfo { m_name = name, m_characterID = character, m_position = pos };
        info.m_userInfo.m_id = PlatformUserID.FromId(id);
        info.m_userInfo.m_displayName = name;
        return info;
    }

    /// <summary>Server: the player list rebuilt (host and ready peers) and sent to every ready client.</summary>
    private void SendPlayerList()
    {
        var players = new List<PlayerInfo>();
        if (!m_isDedicated)
            players.Add(Info(Host.PlayerName, Host.PlayerId, LocalCharacter(out var pos), pos));
        foreach (var peer in m_peers.Where(p => p.IsReady()))
            players.Add(Info(peer.m_playerName, peer.m_socket.GetHostName(), peer.m_characterID, peer.m_refPos));
        m_players = players;
        var pkg = new ZPackage();
        pkg.Write(players.Count);
        foreach (var p in players)
        {
            pkg.Write(p.m_name);
            pkg.Write(p.m_userInfo.m_id.ToString());
            pkg.Write(p.m_characterID);
            pkg.Write(p.m_position);
        }
        foreach (var peer in m_peers.Where(p => p.IsReady())) peer.m_rpc.Invoke("PlayerList", pkg);
    }

    /// <summary>Fills the list with the other players (all positions are public here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        var self = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;
        foreach (var p in m_players)
            if (p.m_userInfo.m_id != self) playerList.Add(p);
    }

    private void Update()
    {
        if (m_shutdown) return;
        m_refPosTimer += Time.deltaTime;
        if (m_refPosTimer >= 0.25f)
        {
            m_refPosTimer = 0f;
            var character = LocalCharacter(out var pos);
            var server = m_peers.FirstOrDefault(p => p.m_server && p.IsReady());
            if (!m_isServer && server != null) server.m_rpc.Invoke("RefPos", pos, character);
        }
        if (m_isServer)
        {
            m_playersTimer += Time.deltaTime;
            if (m_playersTimer >= 1f)
            {
                m_playersTimer = 0f;
                SendPlayerList();
                LoadAdminList();
            }
        }
        ZDOMan.instance?.Update(m_peers);
    }

    /// <summary>Reads &lt;root&gt;/adminlist.txt (one platform id per line, // comments) when it changed. A listen server's
    /// host counts as admin in its own process.</summary>
    private void LoadAdminList()
    {
        var path = AdminListPath;
        var time = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        if (time == m_adminListTime && m_adminList.Count > 0) return;
        m_adminListTime = time;
        var list = time == DateTime.MinValue ? new List<string>()
            : File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")).ToList();
        if (!m_isDedicated && !list.Contains(Host.PlayerId)) list.Add(Host.PlayerId);
        m_adminList = list;
    }

    /// <summary>Whether the list holds the id, with or without its platform prefix.</summary>
    public bool ListContainsId(List<string> list, string id)
    {
        if (list == null || string.IsNullOrEmpty(id)) return false;
        string bare = PlatformUserID.TryParse(id, out var puid) ? puid.m_userID : id;
        return list.Any(e => e == id || e == bare || PlatformUserID.TryParse(e, out var p) && p.m_userID == bare);
    }

    /// <summary>A peer gone (its connection closed or dropped): removed with its objects and from the player list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        Debug.Log((m_isServer ? "Disconnected: " + peer.m_playerName : "Disconnected from server") + " (" + peer.m_socket.GetHostName() + ")");
        peer.m_socket.Close();
        ZDOMan.instance?.RemovePeer(peer, m_isServer);
        if (!m_isServer) m_players.Clear();
        else if (!m_shutdown) SendPlayerList();
    }

    /// <summary>The session ends: connections and the listener close (clients see the server go); a server saves its
    /// persistent objects in &lt;root&gt;/worlds/World.zdos, loaded again when it starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (m_shutdown) return;
        m_shutdown = true;
        foreach (var peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        m_listener?.Stop();
        if (m_isServer) ZDOMan.instance?.Save(WorldObjectsPath);
    }
}

/// <summary>Calls routed by peer id (ZRoutedRpc.Everybody: all), optionally to a ZDO's view there. A client sends
/// through the server, which runs or passes on each call.</summary>
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly Dictionary<int, RpcHandler> m_functions = new Dictionary<int, RpcHandler>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);

    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(Everybody, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(ZNet.GetUID());
        pkg.Write(targetPeerID);
        pkg.Write(targetZDO);
        pkg.Write(methodName.GetStableHashCode());
        pkg.Write(RpcHandler.Pack(parameters));
        Route(pkg, null);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => Route(pkg, ZNet.instance?.GetPeer(rpc));

    private void Route(ZPackage pkg, ZNetPeer from)
    {
        pkg.SetPos(0);
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        var zdo = pkg.ReadZDOID();
        int method = pkg.ReadInt();
        var parameters = pkg.ReadPackage();
        var net = ZNet.instance;
        if (net == null) return;
        if (m_server)
        {
            foreach (var peer in net.GetPeers().Where(p => p.IsReady() && p != from && (target == Everybody || p.m_uid == target)))
                peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
        else if (from == null && target != ZNet.GetUID())
            net.GetServerRPC()?.Invoke("RoutedRPC", pkg);
        if (target == Everybody || target == ZNet.GetUID()) Handle(sender, zdo, method, parameters);
    }

    private void Handle(long sender, ZDOID zdo, int method, ZPackage parameters)
    {
        if (!zdo.IsNone()) ZNetScene.instance?.FindView(zdo)?.HandleRoutedRPC(sender, method, parameters);
        else if (m_functions.TryGetValue(method, out var f)) f.Call(sender, parameters);
    }
}

public static partial class Host
{
    /// <summary>The network objects: ZNet (with ZDOMan and ZRoutedRpc) and ZNetScene, whose prefab lists are filled
    /// from every area before it wakes (they are the scene's data, which patches on its Awake read).</summary>
    static partial void BootNet(GameObject main)
    {
        var go = new GameObject("_NetScene");
        go.SetActive(false);
        go.AddComponent<ZNet>();
        var scene = go.AddComponent<ZNetScene>();
        var prefabs = new List<GameObject>();
        CollectPrefabs(prefabs);
        foreach (var prefab in prefabs.Where(p => p != null))
            (prefab.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs).Add(prefab);
        go.SetActive(true);
    }

    static partial void ShutdownNet() => ZNet.instance?.Shutdown();
}
