// Stand-in for the game's ZNetScene: the prefab table (by name hash) and the live objects of the ZDOs (created for ZDOs loaded or received, removed when their ZDO goes).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly HashSet<ZDO> m_unspawnable = new HashSet<ZDO>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null; }

    /// <summary>No zones are streamed here: the whole world is always loaded.</summary>
    public bool IsAreaReady(Vector3 point) { return true; }

    /// <summary>Destroys a networked object: its ZDO too when this peer owns it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView nv = go.GetComponent<ZNetView>();
        ZDO zdo = nv != null ? nv.GetZDO() : null;
        if (zdo != null)
        {
            nv.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView nv) { m_instances[zdo] = nv; }
    internal void RemoveInstance(ZDO zdo) { m_instances.Remove(zdo); }

    public ZNetView FindInstance(ZDO zdo) { return zdo != null && m_instances.TryGetValue(zdo, out ZNetView nv) ? nv : null; }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView nv = ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;
        return nv != null ? nv.gameObject : null;
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        // This stub creates an object for every ZDO, wherever it is. The game's ZNetScene creates
        // and removes objects only for ZDOs in the active area around the reference position.
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            if (!m_instances.ContainsKey(zdo) && !m_unspawnable.Contains(zdo)) CreateObject(zdo);
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances.ToList())
        {
            ZDO zdo = kv.Key;
            ZNetView nv = kv.Value;
            if (nv == null) { m_instances.Remove(zdo); continue; }
            if (!zdo.IsValid())
            {
                nv.ResetZDO();
                m_instances.Remove(zdo);
                Object.Destroy(nv.gameObject);
            }
            else if (zdo.IsOwner())
            {
                // This stub copies position and rotation between ZDO and transform for every
                // object, every frame. In the game, objects that carry a ZSyncTransform do that
                // themselves.
                zdo.SetPosition(nv.transform.position);
                zdo.SetRotation(nv.transform.rotation);
            }
            else
            {
                nv.transform.position = zdo.GetPosition();
                nv.transform.rotation = zdo.GetRotation();
            }
        }
    }

    private void CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return;
        ZNetView.m_initZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        if (m_instances.ContainsKey(zdo)) return;
        m_unspawnable.Add(zdo);
        Object.Destroy(go);
    }
}
