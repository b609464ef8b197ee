// Stand-in for Valheim's ZNetPeer: one connection of the session, its ZRpc and the uid it reported (assembly_valheim).
public class ZNetPeer
{
    public readonly ZSocket m_socket;
    public readonly ZRpc m_rpc;
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ZSocket socket) { m_socket = socket; m_rpc = new ZRpc(socket); }
    public bool IsReady() => m_uid != 0L;
}
