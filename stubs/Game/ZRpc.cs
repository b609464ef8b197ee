// Stand-in for Valheim's ZRpc: named calls over one ZSocket; arguments travel in a ZPackage and run the handler registered on the other end (assembly_valheim).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRpc
{
    readonly ZSocket m_socket;
    readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(ZSocket socket) { m_socket = socket; }

    public ZSocket GetSocket() => m_socket;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));
    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> f) => m_functions[name] = (rpc, pkg) => f(rpc, (T1)Read(pkg, typeof(T1)), (T2)Read(pkg, typeof(T2)));

    public void Invoke(string method, params object[] parameters)
    {
        // The method name is written here as a string; Valheim's ZRpc sends the name's stable hash
        // code as an int instead.
        var pkg = new ZPackage(); pkg.Write(method); Serialize(parameters, pkg);
        m_socket.Send(pkg);
    }

    // Runs the handlers of the calls received since the last update, in order; unknown names are dropped.
    public void Update(float dt)
    {
        for (ZPackage pkg = m_socket.Recv(); pkg != null; pkg = m_socket.Recv())
            if (m_functions.TryGetValue(pkg.ReadString(), out var f)) f(this, pkg);
    }

    internal static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                default: throw new ArgumentException("Unsupported rpc parameter type " + p?.GetType());
            }
    }

    internal static object Read(ZPackage pkg, Type type) =>
        type == typeof(int) ? pkg.ReadInt() : type == typeof(long) ? pkg.ReadLong() : type == typeof(float) ? pkg.ReadSingle() :
        type == typeof(bool) ? pkg.ReadBool() : type == typeof(string) ? pkg.ReadString() : type == typeof(byte[]) ? pkg.ReadByteArray() :
        type == typeof(ZPackage) ? pkg.ReadPackage() : type == typeof(Vector3) ? pkg.ReadVector3() : type == typeof(ZDOID) ? (object)pkg.ReadZDOID() :
        throw new ArgumentException("Unsupported rpc parameter type " + type);
}
