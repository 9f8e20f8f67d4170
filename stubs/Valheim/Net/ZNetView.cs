// Stand-in for the game's ZNetView: the component tying a game object to its ZDO, with RPCs addressed to that object.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;

    /// <summary>Set by ZNetScene while it instantiates an object for an existing ZDO.</summary>
    internal static ZDO m_initZDO;

    public bool m_persistent = true;

    private ZDO m_zdo;
    private Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    private void Awake()
    {
        // Instantiate copies fields member by member; Unity gives each copy its own (unserialized) RPC table.
        m_functions = new Dictionary<int, Action<long, ZPackage>>(m_functions);
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public ZDO GetZDO() { return m_zdo; }
    internal void ResetZDO() { m_zdo = null; }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public bool HasOwner() { return IsValid() && m_zdo.HasOwner(); }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = (s, p) => f(s); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p)); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p), ZRpc.Read<U>(p)); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p), ZRpc.Read<U>(p), ZRpc.Read<V>(p)); }
    public void Unregister(string name) { m_functions.Remove(name.GetStableHashCode()); }

    /// <summary>To this object's copy on the given peer (Everybody = all peers).</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    /// <summary>To the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage args)
    {
        if (m_functions.TryGetValue(methodHash, out Action<long, ZPackage> f)) f(sender, args);
    }
}
