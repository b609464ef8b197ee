// Stand-in for Valheim's ZRoutedRpc: calls addressed to a peer uid (or Everybody), sent over the peers' ZRpc and forwarded by the server;
// a call addressed to a ZDO runs on that ZDO's ZNetView in the receiving session (assembly_valheim).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly bool m_server;
    long m_id;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    public void SetUID(long uid) => m_id = uid;
    public void AddPeer(ZNetPeer peer) { if (!m_peers.Contains(peer)) m_peers.Add(peer); peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC); }
    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, pkg) => f(sender, (T)ZRpc.Read(pkg, typeof(T)));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage(); pkg.Write(m_id); pkg.Write(targetPeerID); pkg.Write(targetZDO); pkg.Write(methodName);
        ZRpc.Serialize(parameters, pkg);
        pkg.SetPos(0); Route(pkg);
    }

    void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => Route(pkg);

    // The server forwards to the target (or every other peer); a client sends its own calls to the server.
    void Route(ZPackage pkg)
    {
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        ZDOID zdo = pkg.ReadZDOID(); string method = pkg.ReadString();
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (peer.m_uid != sender && (m_server ? target == Everybody || target == peer.m_uid : sender == m_id && target != m_id))
                peer.m_rpc.Invoke("RoutedRPC", pkg);
        if (target != Everybody && target != m_id) return;
        // A view's own call to everybody has already run on the sender's view.
        GameObject view = zdo.IsNone() || sender == m_id || !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(zdo);
        if (view) view.GetComponent<ZNetView>().HandleRoutedRPC(sender, method, pkg);
        else if (zdo.IsNone() && m_functions.TryGetValue(method, out var f)) f(sender, pkg);
    }
}
