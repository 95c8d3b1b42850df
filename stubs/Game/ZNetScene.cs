// Stand-in for the game's ZNetScene: the prefab registry and the live objects of the ZDOs
// (plain, for building and running the plug-in here). A host adds its prefabs to m_prefabs.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        m_instances = new Dictionary<ZDO, ZNetView>();
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>Objects whose ZDO was destroyed leave the world.</summary>
    private void Update()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (pair.Key.IsValid()) continue;
            m_instances.Remove(pair.Key);
            if (!pair.Value) continue;
            pair.Value.ResetZDO();
            Object.Destroy(pair.Value.gameObject);
        }
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab && prefab.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab && prefab.name.GetStableHashCode() == hash);

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view ? view.gameObject : null;
    }

    /// <summary>The stand-in world is loaded everywhere.</summary>
    public bool IsAreaReady(Vector3 point) => true;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}
