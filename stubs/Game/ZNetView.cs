// Stand-in for Valheim's ZNetView: links a GameObject to its ZDO (created in Awake while a ZDOMan exists); its RPCs run here when addressed to
// this session or everybody, and go through ZRoutedRpc, addressed to the ZDO, to any other peer (assembly_valheim).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_distant;
    ZDO m_zdo;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    void Awake()
    {
        // Without a ZDOMan this stub leaves the view in place with a null ZDO, whereas Valheim's
        // ZNetView destroys itself.
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, p) => f(s, (T)ZRpc.Read(p, typeof(T)));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, p) => f(s, (T)ZRpc.Read(p, typeof(T)), (U)ZRpc.Read(p, typeof(U)));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name] = (s, p) => f(s, (T)ZRpc.Read(p, typeof(T)), (U)ZRpc.Read(p, typeof(U)), (V)ZRpc.Read(p, typeof(V)));

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo?.GetOwner() ?? Everybody, method, parameters);
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        var pkg = new ZPackage(); ZRpc.Serialize(parameters, pkg); pkg.SetPos(0);
        if (targetID == Everybody || targetID == ZDOMan.GetSessionID()) HandleRoutedRPC(ZDOMan.GetSessionID(), method, pkg);
        if (targetID != ZDOMan.GetSessionID() && m_zdo != null) ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, ZPackage pkg) { if (m_functions.TryGetValue(method, out var f)) f(sender, pkg); }
}
