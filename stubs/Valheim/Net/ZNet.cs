// Stand-in for the game's ZNet: the session (server or client), its peers and handshake, the player list, net time, and the world file's save and load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Splatform;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public PlatformUserID m_userID;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    /// <summary>Network protocol version both sides must share.</summary>
    public const int c_netVersion = 1;

    public static ZNet instance;
    public static bool m_isDedicated;
    /// <summary>The port an open server listens on (a setting; the host sets it from --port).</summary>
    public static int m_hostPort = 2456;

    private static bool m_isServer = true;
    private static bool m_openServer;
    private static bool m_publicServer;
    private static string m_serverName = "";
    private static string m_serverPassword = "";
    private static World m_world;
    private static string m_serverHost = "";
    private static int m_serverHostPort;
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private static bool m_passwordDialog;

    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private ZTcpListener m_hostSocket;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();
    private double m_netTime;
    private ZDOID m_characterID = ZDOID.None;
    private Vector3 m_referencePosition;
    private bool m_publicReferencePosition;
    private float m_playerListTimer;
    private int m_registeredPlayers;

    /// <summary>Set before the ZNet component is created: host a world (server), or join one (client, see SetServerHost).</summary>
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        m_isServer = server;
        m_openServer = openServer;
        m_publicServer = publicServer;
        m_serverName = serverName ?? "";
        m_serverPassword = password ?? "";
        m_world = world;
    }

    public static void SetServerHost(string host, int port)
    {
        m_serverHost = host;
        m_serverHostPort = port;
    }

    private void Awake()
    {
        instance = this;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_zdoMan = new ZDOMan(System.Random.Shared.NextInt64(1, long.MaxValue));
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
        if (m_isServer)
        {
            m_connectionStatus = ConnectionStatus.Connected;
            LoadWorld();
            if (m_openServer)
            {
                try { m_hostSocket = new ZTcpListener(m_hostPort); }
                catch (System.Net.Sockets.SocketException e) { Debug.LogError("ZNet: can't listen on port " + m_hostPort + ": " + e.Message); }
                if (m_hostSocket != null) ZPlayFabMatchmaking.ServerStarted(m_hostPort, m_serverPassword != "");
                ZSteamSocket.RegisterGlobalCallbacks();
                ZSteamMatchmaking.Initialize();
                ZSteamMatchmaking.instance.RegisterServer(m_serverName, m_serverPassword != "", m_publicServer, GetWorldName());
            }
        }
        else
        {
            m_world = null;
            ZTcpSocket socket = ZTcpSocket.Connect(m_serverHost, m_serverHostPort);
            m_connectionStatus = socket != null ? ConnectionStatus.Connecting : ConnectionStatus.ErrorConnectFailed;
            if (socket != null) OnNewConnection(new ZNetPeer(socket, true));
            else Debug.LogWarning("ZNet: can't connect to " + m_serverHost + ":" + m_serverHostPort);
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_netTime += dt;
        for (ZTcpSocket s = m_hostSocket != null ? m_hostSocket.Accept() : null; s != null; s = m_hostSocket.Accept())
            OnNewConnection(new ZNetPeer(s, false));
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (!peer.m_rpc.Update(dt)) Disconnect(peer);
        m_zdoMan.Update(dt);
        m_playerListTimer += dt;
        if (m_playerListTimer < 1f) return;
        m_playerListTimer = 0f;
        if (m_isServer)
        {
            UpdatePlayerList();
            SendPlayerList();
        }
        else if (GetServerPeer() != null)
        {
            GetServerPeer().m_rpc.Invoke("RefPos", m_referencePosition, m_publicReferencePosition);
        }
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.Dispose();
        m_peers.Clear();
        if (m_hostSocket != null) { m_hostSocket.Dispose(); ZPlayFabMatchmaking.ServerStopped(m_hostPort); }
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (instance == this) instance = null;
    }

    // ---------- world file ----------

    /// <summary>The server writes the world: net time and the persistent ZDOs to the .db file, then the .fwl metadata.</summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        // The sync, saveOtherPlayerProfiles and waitForNextFrame arguments are ignored in this
        // stub. The .db and .fwl files are always written at once on the calling thread, and no
        // player profile is saved. The game's ZNet can do the save on a background thread.
        if (!m_isServer || m_world == null) return;
        var pkg = new ZPackage();
        pkg.Write(World.c_currentVersion);
        pkg.Write(m_netTime);
        m_zdoMan.Save(pkg);
        Directory.CreateDirectory(World.GetWorldSavePath());
        File.WriteAllBytes(m_world.GetDBPath(), pkg.GetArray());
        m_world.SaveWorldMetaData(DateTime.Now);
        Debug.Log("World saved: " + m_world.GetDBPath());
    }

    private void LoadWorld()
    {
        if (m_world == null || !File.Exists(m_world.GetDBPath())) return;
        var pkg = new ZPackage(File.ReadAllBytes(m_world.GetDBPath()));
        if (pkg.ReadInt() > World.c_currentVersion)
        {
            m_world.m_dataError = World.SaveDataError.BadVersion;
            return;
        }
        m_netTime = pkg.ReadDouble();
        m_zdoMan.Load(pkg);
        Debug.Log("World loaded: " + m_world.GetDBPath());
    }

    // ---------- queries ----------

    public static long GetUID() { return ZDOMan.GetSessionID(); }
    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public string GetWorldName() { return m_world != null ? m_world.m_name : ""; }
    public double GetTimeSeconds() { return m_netTime; }
    public void SetNetTime(double time) { m_netTime = time; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }
    private ZNetPeer GetPeer(ZRpc rpc) { return m_peers.Find(p => p.m_rpc == rpc); }
    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.Find(p => p.m_server); }
    public int GetPeerConnections() { return m_peers.Count(p => p.IsReady()); }
    public int GetNrOfPlayers() { return m_players.Count; }
    public List<PlayerInfo> GetPlayerList() { return m_players; }

    /// <summary>Whether the other players see this player's position on their maps (the map's "public position" toggle).</summary>
    public void SetPublicReferencePosition(bool pub) { m_publicReferencePosition = pub; }
    public static ConnectionStatus GetConnectionStatus() { return m_connectionStatus; }
    public static bool IsPasswordDialogShowing() { return m_passwordDialog; }

    public static bool TryGetPlayerByPlatformUserID(PlatformUserID id, out PlayerInfo info)
    {
        info = default;
        if (instance == null) return false;
        foreach (PlayerInfo p in instance.m_players)
            if (p.m_userID == id) { info = p; return true; }
        return false;
    }

    /// <summary>Admins are listed by host name, one a line, in adminlist.txt in the save folder.</summary>
    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(World.SaveRoot, "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Any(l => l.Trim() == hostName);
    }

    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
    public Vector3 GetReferencePosition() { return m_referencePosition; }

    /// <summary>The local player's character object; a client tells the server.</summary>
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        if (m_isServer) UpdatePlayerList();
        if (GetServerPeer() != null) GetServerPeer().m_rpc.Invoke("CharacterID", id);
    }

    // ---------- connections ----------

    /// <summary>A socket was accepted (server) or opened to the server (client); the transport calls this.</summary>
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer)
        {
            peer.m_rpc.Register<ZDOID>("CharacterID", (rpc, id) => peer.m_characterID = id);
            peer.m_rpc.Register<Vector3, bool>("RefPos", (rpc, pos, pub) => { peer.m_refPos = pos; peer.m_publicRefPos = pub; });
            peer.m_rpc.Invoke("ServerHandshake", m_serverPassword != "");
        }
        else
        {
            peer.m_rpc.Register<bool>("ServerHandshake", RPC_ServerHandshake);
            peer.m_rpc.Register<int>("Error", (rpc, status) => { m_connectionStatus = (ConnectionStatus)status; Disconnect(peer); });
            peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
            peer.m_rpc.Register<double>("NetTime", (rpc, t) => m_netTime = t);
        }
    }

    private void RPC_ServerHandshake(ZRpc rpc, bool needPassword)
    {
        if (needPassword) m_passwordDialog = true;
        else SendPeerInfo(rpc, "");
    }

    private void OnPasswordEntered(string pwd)
    {
        m_passwordDialog = false;
        if (GetServerPeer() != null) SendPeerInfo(GetServerPeer().m_rpc, pwd);
    }

    private void SendPeerInfo(ZRpc rpc, string password)
    {
        PlatformUserID me = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;
        var pkg = new ZPackage();
        pkg.Write(ZDOMan.GetSessionID());
        pkg.Write(c_netVersion);
        pkg.Write(m_referencePosition);
        pkg.Write(PlatformManager.DistributionPlatform.LocalUser.DisplayName);
        pkg.Write(me.m_platform);
        pkg.Write(me.m_userID);
        if (m_isServer)
        {
            pkg.Write(m_world.m_name);
            pkg.Write(m_world.m_seedName);
            pkg.Write(m_netTime);
        }
        else
        {
            // The client sends the password here as plain text, and the server compares it
            // directly. The game's ZNet sends a salted hash of the password instead, using a salt
            // the server passes in ServerHandshake.
            pkg.Write(password);
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        int version = pkg.ReadInt();
        Vector3 refPos = pkg.ReadVector3();
        string name = pkg.ReadString();
        var userID = new PlatformUserID(pkg.ReadString(), pkg.ReadString());
        if (m_isServer)
        {
            string password = pkg.ReadString();
            if (version != c_netVersion) { rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion); return; }
            if (m_serverPassword != "" && password != m_serverPassword) { rpc.Invoke("Error", (int)ConnectionStatus.ErrorPassword); return; }
            if (GetNrOfPlayers() >= 10) { rpc.Invoke("Error", (int)ConnectionStatus.ErrorFull); return; }
            if (m_peers.Any(p => p.m_uid == uid)) { rpc.Invoke("Error", (int)ConnectionStatus.ErrorAlreadyConnected); return; }
        }
        else
        {
            m_world = new World(pkg.ReadString(), pkg.ReadString());
            m_netTime = pkg.ReadDouble();
            m_connectionStatus = ConnectionStatus.Connected;
        }
        peer.m_uid = uid;
        peer.m_playerName = name;
        peer.m_userID = userID;
        peer.m_refPos = refPos;
        if (m_isServer) SendPeerInfo(rpc, "");
        m_zdoMan.AddPeer(peer);
        m_routedRpc.AddPeer(peer);
        if (m_isServer) UpdatePlayerList();
        Debug.Log((m_isServer ? "ZNet: peer " + name + " joined from " : "ZNet: connected to the server at ") + peer.m_socket.GetHostName() + " (uid " + uid + ")");
    }

    private void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        Debug.Log("ZNet: " + (peer.m_server ? "disconnected from the server" : "peer " + peer.m_playerName + " left"));
        m_zdoMan.RemovePeer(peer);
        m_routedRpc.RemovePeer(peer);
        peer.Dispose();
        if (peer.m_server && m_connectionStatus == ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    // ---------- player list ----------

    private void UpdatePlayerList()
    {
        m_players.Clear();
        ZDO mine = m_zdoMan.GetZDO(m_characterID);
        if (!m_isDedicated && mine != null)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = mine.GetString(ZDOVars.s_playerName, ""),
                m_host = "",
                m_userID = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID,
                m_characterID = m_characterID,
                m_publicPosition = m_publicReferencePosition,
                m_position = mine.GetPosition()
            });
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            ZDO zdo = m_zdoMan.GetZDO(peer.m_characterID);
            if (zdo != null)
            {
                peer.m_playerID = zdo.GetLong(ZDOVars.s_playerID, 0L);
                peer.m_playerName = zdo.GetString(ZDOVars.s_playerName, peer.m_playerName);
            }
            m_players.Add(new PlayerInfo
            {
                m_name = peer.m_playerName,
                m_host = peer.m_socket.GetHostName(),
                m_userID = peer.m_userID,
                m_characterID = peer.m_characterID,
                m_publicPosition = peer.m_publicRefPos,
                m_position = peer.m_refPos
            });
        }
        // The matchmaking service shows how many are on an open server.
        if (m_hostSocket != null && m_players.Count != m_registeredPlayers)
        {
            m_registeredPlayers = m_players.Count;
            ZPlayFabMatchmaking.ServerPlayers(m_hostPort, m_registeredPlayers);
        }
    }

    private void SendPlayerList()
    {
        var pkg = new ZPackage();
        pkg.Write(m_players.Count);
        foreach (PlayerInfo p in m_players)
        {
            pkg.Write(p.m_name);
            pkg.Write(p.m_host);
            pkg.Write(p.m_userID.m_platform ?? "");
            pkg.Write(p.m_userID.m_userID ?? "");
            pkg.Write(p.m_characterID);
            pkg.Write(p.m_publicPosition);
            pkg.Write(p.m_publicPosition ? p.m_position : Vector3.zero);
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            peer.m_rpc.Invoke("PlayerList", pkg);
            peer.m_rpc.Invoke("NetTime", m_netTime);
        }
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_players.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = pkg.ReadString(),
                m_host = pkg.ReadString(),
                m_userID = new PlatformUserID(pkg.ReadString(), pkg.ReadString()),
                m_characterID = pkg.ReadZDOID(),
                m_publicPosition = pkg.ReadBool(),
                m_position = pkg.ReadVector3()
            });
        }
    }
}
