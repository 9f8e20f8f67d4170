// Stand-in for the game's ZRpc, ISocket and ZNetPeer: named calls to one connected peer, carried as ZPackage bytes over a socket.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ISocket : IDisposable
{
    bool IsConnected();
    void Send(ZPackage pkg);
    /// <summary>The next whole package received, or null.</summary>
    ZPackage Recv();
    int GetSendQueueSize();
    string GetHostName();
}

public partial class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() { return m_socket; }

    public void Register(string name, Action<ZRpc> f) { m_functions[name.GetStableHashCode()] = (rpc, p) => f(rpc); }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name.GetStableHashCode()] = (rpc, p) => f(rpc, Read<T>(p)); }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { m_functions[name.GetStableHashCode()] = (rpc, p) => f(rpc, Read<T>(p), Read<U>(p)); }
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) { m_functions[name.GetStableHashCode()] = (rpc, p) => f(rpc, Read<T>(p), Read<U>(p), Read<V>(p)); }
    public void Unregister(string name) { m_functions.Remove(name.GetStableHashCode()); }

    public void Invoke(string method, params object[] parameters)
    {
        if (m_socket == null || !m_socket.IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, pkg);
        m_socket.Send(pkg);
    }

    /// <summary>Handles the packages received since the last frame; false once the socket is gone.</summary>
    public bool Update(float dt)
    {
        // dt is ignored here, so a peer is dropped only when its socket reports it is no longer
        // connected. The game's ZRpc also pings the other side on a timer and treats a connection
        // that stays silent too long as timed out.
        if (m_socket == null || !m_socket.IsConnected()) return false;
        for (ZPackage pkg = m_socket.Recv(); pkg != null; pkg = m_socket.Recv())
        {
            if (m_functions.TryGetValue(pkg.ReadInt(), out Action<ZRpc, ZPackage> f)) f(this, pkg);
        }
        return true;
    }

    /// <summary>Call arguments as bytes: a ZPackage argument is copied in whole, so a package sent to several targets is copied at send time.</summary>
    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object o in parameters)
        {
            switch (o)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                default: throw new ArgumentException("ZRpc can't send a " + (o == null ? "null" : o.GetType().Name));
            }
        }
    }

    public static T Read<T>(ZPackage pkg)
    {
        Type t = typeof(T);
        object v;
        if (t == typeof(int)) v = pkg.ReadInt();
        else if (t == typeof(uint)) v = pkg.ReadUInt();
        else if (t == typeof(long)) v = pkg.ReadLong();
        else if (t == typeof(float)) v = pkg.ReadSingle();
        else if (t == typeof(double)) v = pkg.ReadDouble();
        else if (t == typeof(bool)) v = pkg.ReadBool();
        else if (t == typeof(byte)) v = pkg.ReadByte();
        else if (t == typeof(string)) v = pkg.ReadString();
        else if (t == typeof(byte[])) v = pkg.ReadByteArray();
        else if (t == typeof(ZPackage)) v = pkg.ReadPackage();
        else if (t == typeof(Vector3)) v = pkg.ReadVector3();
        else if (t == typeof(Quaternion)) v = pkg.ReadQuaternion();
        else if (t == typeof(ZDOID)) v = pkg.ReadZDOID();
        else throw new ArgumentException("ZRpc can't receive a " + t.Name);
        return (T)v;
    }
}

public partial class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public long m_playerID;
    public Splatform.PlatformUserID m_userID;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_publicRefPos;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>Ready once the handshake gave it a uid.</summary>
    public bool IsReady() { return m_uid != 0L; }

    public void Dispose() { m_socket.Dispose(); }
}
