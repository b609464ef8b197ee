// Stand-in for Valheim's peer socket: one end of a connection inside this process; messages queue until the owner's ZRpc.Update (assembly_valheim).
// Join two ends with ZSocket.Link(a, b). Across two AssemblyLoadContexts, set each end's m_remote to the other end's Deliver (an Action<byte[]>).
// A null delivery means the other end closed.
using System;
using System.Collections.Generic;

public class ZSocket
{
    public Action<byte[]> m_remote;
    readonly Queue<byte[]> m_inbox = new Queue<byte[]>();
    readonly string m_hostName;
    bool m_closed;

    // hostName names the other end (what GetHostName reports, e.g. the id that ZNet.IsAdmin checks).
    public ZSocket(string hostName) { m_hostName = hostName; }

    public static void Link(ZSocket a, ZSocket b) { a.m_remote = b.Deliver; b.m_remote = a.Deliver; }
    public void Deliver(byte[] data) { if (data == null) m_closed = true; else if (!m_closed) m_inbox.Enqueue(data); }
    public string GetHostName() => m_hostName;
    public bool IsConnected() => !m_closed && m_remote != null;
    public void Send(ZPackage pkg) { if (IsConnected()) m_remote(pkg.GetArray()); }
    public ZPackage Recv() => m_inbox.Count > 0 ? new ZPackage(m_inbox.Dequeue()) : null;
    public void Close() { if (m_closed) return; m_closed = true; m_inbox.Clear(); m_remote?.Invoke(null); }
}
