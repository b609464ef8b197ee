// Stand-in for Valheim's ZNet: the session and its peers, joined inside this process over ZSocket pairs (assembly_valheim).
// Host: set ZNet.m_isServer before adding the component (server: also m_worldUID/m_worldName). For each connection make a
// socket pair (ZSocket.Link, or across AssemblyLoadContexts set m_remote both ways) and call Connect(socket) on each side.
// Frames then deliver the calls: ZNet.Update runs every peer's ZRpc. The client sends its PeerInfo on connect; the server
// answers with its own (uid, world uid, world name) from RPC_PeerInfo; both then route ZRoutedRpc calls to that peer.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo { public ZDOID m_characterID; }

    public static ZNet instance;
    public static bool m_isServer = true, m_isDedicated;
    public long m_worldUID;
    public string m_worldName = "";
    public readonly List<string> m_adminList = new List<string>();
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    bool m_publicReferencePosition;

    void Awake()
    {
        instance = this;
        new ZDOMan(new System.Random().Next(1, int.MaxValue));
        new ZRoutedRpc(m_isServer).SetUID(ZDOMan.GetSessionID());
    }

    void OnDestroy()
    {
        if (instance != this) return;
        instance = null; ZRoutedRpc.instance = null; ZDOMan.instance = null;
    }

    void Update()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update(Time.deltaTime);
            if (!peer.m_socket.IsConnected() && m_peers.Contains(peer)) Disconnect(peer);
        }
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public long GetUID() => ZDOMan.GetSessionID();
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer) list.Add(new PlayerInfo { m_characterID = Player.m_localPlayer.GetZDOID() });
        foreach (ZNetPeer peer in m_peers) if (peer.IsReady()) list.Add(new PlayerInfo { m_characterID = peer.m_characterID });
        return list;
    }

    public ZNetPeer Connect(ZSocket socket)
    {
        var peer = new ZNetPeer(socket);
        OnNewConnection(peer);
        return peer;
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (!IsServer()) SendPeerInfo(peer.m_rpc);
    }

    void SendPeerInfo(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        if (IsServer()) { pkg.Write(m_worldUID); pkg.Write(m_worldName); }
        rpc.Invoke("PeerInfo", pkg);
    }

    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        if (IsServer()) SendPeerInfo(rpc);
        else { m_worldUID = pkg.ReadLong(); m_worldName = pkg.ReadString(); }
        ZRoutedRpc.instance.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        ZRoutedRpc.instance?.RemovePeer(peer);
        peer.m_socket.Close();
    }

    public void Shutdown(bool save = true)
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
    }
}
