// Stand-in for the game's ZDOMan and ZDOPeer: the table of networked objects, their sync to peers, and their part of the world file.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZDOPeer
{
    public ZNetPeer m_peer;
    /// <summary>Data revision of each object this peer already has.</summary>
    public readonly Dictionary<ZDOID, uint> m_zdos = new Dictionary<ZDOID, uint>();
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;

    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    private int m_nextSendPeer = -1;
    private float m_sendTimer;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        var zdo = new ZDO { m_uid = id };
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        zdo.SetPosition(position);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid() || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_destroySendList.Add(zdo.m_uid);
        zdo.m_uid = ZDOID.None;
    }

    internal List<ZDO> GetAllZDOs() { return new List<ZDO>(m_objectsByID.Values); }

    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        netPeer.m_rpc.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    /// <summary>A peer left: its player objects go, the persistent objects it owned come back to this peer.</summary>
    public void RemovePeer(ZNetPeer netPeer)
    {
        m_peers.RemoveAll(p => p.m_peer == netPeer);
        foreach (ZDO zdo in GetAllZDOs())
        {
            if (zdo.GetOwner() != netPeer.m_uid) continue;
            if (zdo.Persistent) zdo.SetOwner(s_sessionID);
            else DestroyZDO(zdo);
        }
    }

    public void Update(float dt)
    {
        SendZDOToPeers2(dt);
        if (m_destroySendList.Count == 0) return;
        var pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (ZDOID id in m_destroySendList) pkg.Write(id);
        m_destroySendList.Clear();
        foreach (ZDOPeer peer in m_peers) peer.m_peer.m_rpc.Invoke("DestroyZDO", pkg);
    }

    private void RPC_DestroyZDO(ZRpc rpc, ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDO gone = GetZDO(pkg.ReadZDOID());
            if (gone != null) { m_objectsByID.Remove(gone.m_uid); gone.m_uid = ZDOID.None; }
        }
    }

    /// <summary>Serves one peer a frame; a new round starts every 0.05 s.</summary>
    private void SendZDOToPeers2(float dt)
    {
        if (m_peers.Count == 0) { m_nextSendPeer = -1; return; }
        m_sendTimer += dt;
        if (m_nextSendPeer < 0)
        {
            if (m_sendTimer < 0.05f) return;
            m_sendTimer = 0f;
            m_nextSendPeer = 0;
        }
        if (m_nextSendPeer < m_peers.Count) SendZDOs(m_peers[m_nextSendPeer], false);
        m_nextSendPeer++;
        if (m_nextSendPeer >= m_peers.Count) m_nextSendPeer = -1;
    }

    /// <summary>Sends a peer the objects it lacks or has an older revision of, while its send queue has room.</summary>
    private bool SendZDOs(ZDOPeer peer, bool flush)
    {
        int queued = peer.m_peer.m_socket.GetSendQueueSize();
        if (!flush && queued > 10240) return false;
        int room = 10240 - queued;
        var pkg = new ZPackage();
        int count = 0;
        // Walks every object, however far it is from the peer. The game sends a peer only objects
        // in the sectors around that peer's position, chosen by priority.
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!flush && pkg.Size() > room) break;
            if (peer.m_zdos.TryGetValue(zdo.m_uid, out uint rev) && rev >= zdo.m_dataRevision) continue;
            peer.m_zdos[zdo.m_uid] = zdo.m_dataRevision;
            pkg.Write(zdo.m_uid);
            zdo.Serialize(pkg);
            count++;
        }
        if (count == 0) return false;
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        return true;
    }

    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer from = m_peers.Find(p => p.m_peer.m_rpc == rpc);
        while (pkg.GetPos() < pkg.Size())
        {
            ZDOID id = pkg.ReadZDOID();
            int start = pkg.GetPos();
            var incoming = new ZDO { m_uid = id };
            incoming.Deserialize(pkg);
            if (from != null) from.m_zdos[id] = incoming.m_dataRevision;
            ZDO have = GetZDO(id);
            if (have == null) { m_objectsByID[id] = incoming; continue; }
            if (have.m_dataRevision >= incoming.m_dataRevision) continue;
            int end = pkg.GetPos();
            pkg.SetPos(start);
            have.Deserialize(pkg);
            pkg.SetPos(end);
        }
    }

    /// <summary>The persistent objects, for the world file.</summary>
    public void Save(ZPackage pkg)
    {
        var keep = m_objectsByID.Values.Where(z => z.Persistent).ToList();
        pkg.Write(keep.Count);
        foreach (ZDO zdo in keep)
        {
            pkg.Write(zdo.m_uid);
            zdo.Serialize(pkg);
        }
    }

    public void Load(ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var zdo = new ZDO { m_uid = pkg.ReadZDOID() };
            zdo.Deserialize(pkg);
            zdo.SetOwner(s_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}
