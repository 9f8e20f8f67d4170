// Stand-in for the game's ZRoutedRpc: calls addressed by peer uid (0 = everybody), routed through the server and handled with the sender's uid.
using System;
using System.Collections.Generic;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    private readonly bool m_server;
    private long m_id;
    private int m_rpcMsgID = 1;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    public void SetUID(long uid) { m_id = uid; }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => RPC_RoutedRPC(peer, pkg));
    }

    public void RemovePeer(ZNetPeer peer) { m_peers.Remove(peer); }

    /// <summary>The server's uid: this peer's own on the server, else the uid of the one peer a client has (the server).</summary>
    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        return m_peers.Count > 0 ? m_peers[0].m_uid : 0L;
    }

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = (s, p) => f(s); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p)); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p), ZRpc.Read<U>(p)); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p), ZRpc.Read<U>(p), ZRpc.Read<V>(p)); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p), ZRpc.Read<U>(p), ZRpc.Read<V>(p), ZRpc.Read<B>(p)); }

    /// <summary>To the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZRpc.Serialize(parameters, data.m_parameters);
        Route(data, null);
    }

    private void RPC_RoutedRPC(ZNetPeer from, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        Route(data, from);
    }

    /// <summary>
    /// The one place routed calls go through: the server passes a call on (as bytes) to the peer it is for, or to
    /// every peer but the one it came from; a client sends its own calls that aren't for itself alone to the server.
    /// A call for this peer or for everybody is handled here.
    /// </summary>
    private void Route(RoutedRPCData data, ZNetPeer from)
    {
        bool everybody = data.m_targetPeerID == Everybody;
        if (m_server || (from == null && data.m_targetPeerID != m_id))
        {
            ZPackage pkg = null;
            foreach (ZNetPeer peer in m_peers.ToArray())
            {
                if (peer == from || !peer.IsReady()) continue;
                if (m_server && !everybody && peer.m_uid != data.m_targetPeerID) continue;
                if (pkg == null) { pkg = new ZPackage(); data.Serialize(pkg); }
                peer.m_rpc.Invoke("RoutedRPC", pkg);
            }
        }
        if (everybody || data.m_targetPeerID == m_id) HandleRoutedRPC(data);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        var args = new ZPackage(data.m_parameters.GetArray());
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out Action<long, ZPackage> f)) f(data.m_senderPeerID, args);
        }
        else
        {
            ZNetView view = ZNetScene.instance != null && ZDOMan.instance != null ? ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(data.m_targetZDO)) : null;
            if (view != null) view.HandleRoutedRPC(data.m_senderPeerID, data.m_methodHash, args);
        }
    }
}
