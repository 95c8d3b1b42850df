// Stand-in for the game's ZNetView and ZSyncTransform: a networked object's link to its ZDO and its RPCs
// (plain, for building and running the plug-in here). Awake creates the object's ZDO through ZDOMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    /// <summary>While set, new views make no ZDO (prefab templates that are never spawned into the world).</summary>
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        m_zdo = null;
        m_functions = new Dictionary<int, Delegate>();
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Runs the RPC on the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);

    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage parameters)
    {
        if (m_functions.TryGetValue(methodHash, out Delegate f)) ZRpc.Call(f, sender, parameters);
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

/// <summary>Keeps the ZDO's position and rotation and the transform together: the owner writes them, others read them.</summary>
public partial class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void LateUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) SyncNow();
        else transform.SetPositionAndRotation(m_nview.GetZDO().GetPosition(), m_nview.GetZDO().GetRotation());
    }

    public void SyncNow()
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        m_nview.GetZDO().SetPosition(transform.position);
        m_nview.GetZDO().SetRotation(transform.rotation);
    }
}
