// Stand-in for Valheim's ZNetScene: the network prefabs and the live ZNetView of each ZDO (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p && p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        // This stub destroys the ZDO whoever owns it and leaves the view holding it; Valheim
        // destroys the ZDO only when this session owns it.
        if (view && view.GetZDO() != null) { m_instances.Remove(view.GetZDO()); ZDOMan.instance?.DestroyZDO(view.GetZDO()); }
        Object.Destroy(go);
    }

    public bool HaveInstanceInSector(Vector2s sector)
    {
        foreach (ZNetView view in m_instances.Values)
            if (view && !view.m_distant && ZoneSystem.GetZone(view.transform.position) == sector) return true;
        return false;
    }
}
