using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace BetterTweaks.Tests;

/// <summary>
/// A host and a client in one process. Each side is a Host (the plug-in started as example/ starts
/// it) in the world, with its own copy of the plug-in, BepInEx, Unity, the game and these
/// tests in its own AssemblyLoadContext, so their statics stay apart. Join links them by a ZSocket
/// pair as the game's stand-in ZNet describes; Frames runs frames on both. Side.Run runs a lambda on
/// that side: its code binds to the side's copies, and the values it captures are copied across.
/// </summary>
sealed class Peers : IDisposable
{
    /// <summary>Within a side: that side's Host.</summary>
    internal static Host Current;
    static ZSocket socket;
    internal readonly Side Server, Client;

    internal Peers(string hostConfig = null, string clientConfig = null) { Server = new Side(true, hostConfig); Client = new Side(false, clientConfig); }

    /// <summary>The client connects to the host; its host name on the host's side is "client".</summary>
    internal void Join()
    {
        Action<byte[]> toClient = Client.Run(() => Open("host")), toHost = Server.Run(() => Open("client"));
        Server.Run(() => Connect(toClient)); Client.Run(() => Connect(toHost));
    }

    internal void Frames(int count, float seconds = 0.02f)
    {
        for (int i = 0; i < count; i++) { Server.Run(() => Host.Frames(1, seconds)); Client.Run(() => Host.Frames(1, seconds)); }
    }

    static Action<byte[]> Open(string other) { socket = new ZSocket(other); return socket.Deliver; }
    static void Connect(Action<byte[]> remote) { socket.m_remote = remote; ZNet.instance.Connect(socket); }

    public void Dispose() { Client.Dispose(); Server.Dispose(); }

    internal sealed class Side : AssemblyLoadContext, IDisposable
    {
        static readonly string[] own = { "BetterTweaks", "BetterTweaks.Tests", "assembly_valheim", "UnityEngine", "UnityEngine.ImageConversionModule", "BepInEx" };
        readonly Assembly tests;

        internal Side(bool server, string config) : base(server ? "host" : "client")
        {
            tests = LoadFromAssemblyName(typeof(Peers).Assembly.GetName());
            Run(() => { ZNet.m_isServer = server; Current = new Host(config); Host.World(); });
        }

        // Harmony, shared by the sides, finds a module by its id, so each side's copy gets an id of its own.
        protected override Assembly Load(AssemblyName name)
        {
            if (!own.Contains(name.Name)) return null;
            byte[] image = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(Peers).Assembly.Location), name.Name + ".dll"));
            byte[] id = Default.LoadFromAssemblyName(name).ManifestModule.ModuleVersionId.ToByteArray();
            for (int at = 0; (at = image.AsSpan(at).IndexOf(id) is int i && i >= 0 ? at + i : -1) >= 0; at += id.Length) Guid.NewGuid().ToByteArray().CopyTo(image, at);
            return LoadFromStream(new MemoryStream(image));
        }

        internal string Log => Run(() => string.Join("\n", Current.Log));
        internal T Run<T>(Func<T> f) => (T)Invoke(f);
        internal void Run(Action f) => Invoke(f);

        object Invoke(Delegate f)
        {
            try { Forget(); return ((MethodInfo)tests.ManifestModule.ResolveMethod(f.Method.MetadataToken)).Invoke(Copy(f.Target), BindingFlags.DoNotWrapExceptions, null, null, null); }
            finally { Forget(); }
        }

        // Harmony's IL reader caches types by name, and every side holds the same names: each run starts and ends with an empty cache.
        static void Forget()
        {
            foreach (FieldInfo cache in typeof(HarmonyLib.Harmony).Assembly.GetType("MonoMod.Utils.ReflectionHelper").GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                if (cache.GetValue(null) is System.Collections.IDictionary names) names.Clear();
        }

        // A closure of these tests is rebuilt from the side's copy of its class; other values pass as they are.
        object Copy(object value)
        {
            if (value == null || value.GetType().Assembly != typeof(Peers).Assembly) return value;
            object copy = RuntimeHelpers.GetUninitializedObject(tests.ManifestModule.ResolveType(value.GetType().MetadataToken));
            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                copy.GetType().GetField(field.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(copy, Copy(field.GetValue(value)));
            return copy;
        }

        public void Dispose() => Run(() => Current.Dispose());
    }
}
