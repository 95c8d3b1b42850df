// Stand-in for the game's networking: ZNet, its peers, ZRpc connections and routed RPCs (plain, for building and
// running the plug-in here). One process is both the server and the local client: the only peer is this one,
// and every RPC is delivered in-process to the handlers registered for it, its arguments written to and read
// back from a ZPackage as the game sends them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class World
{
    public string m_name = "";
    public long m_uid;
}

public partial class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    private static ZNet m_instance;
    private static long s_nextSession = 1000L;
    /// <summary>The world being played; a host sets it.</summary>
    public static World m_world = new World();
    private readonly bool m_isServer = true;
    private ZNetPeer m_localPeer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime = 2040.0;

    public static ZNet instance => m_instance;

    public static long GetUID() => ZDOMan.GetSessionID();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_instance = this;
        long session = ++s_nextSession;
        new ZDOMan(session);
        new ZRoutedRpc();
        m_localPeer = new ZNetPeer(new ZRpc(), session);
        m_peers.Add(m_localPeer);
        OnNewConnection(m_localPeer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) { }

    private void Update() => m_netTime += Time.deltaTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true) => ShutdownWithoutSave();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutdownWithoutSave(bool suspending = false) => m_peers.Clear();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (m_instance != this) return;
        m_instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public long GetWorldUID() => m_world.m_uid;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;

    /// <summary>The local player's character: the local peer's, which a host sets when it spawns the player.</summary>
    public ZDOID LocalPlayerCharacterID => m_localPeer.m_characterID;

    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<ZNetPeer> GetConnectedPeers() => m_peers.Where(p => p.IsReady()).ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    public List<PlayerInfo> GetPlayerList() =>
        m_peers.Select(p => new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_characterID }).ToList();

    public List<ZDO> GetAllCharacterZDOS() =>
        m_peers.Select(p => ZDOMan.instance.GetZDO(p.m_characterID)).Where(zdo => zdo != null).ToList();
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ZRpc rpc, long uid)
    {
        m_rpc = rpc;
        m_uid = uid;
    }

    public bool IsReady() => m_rpc != null;
}

/// <summary>A connection to a peer. Here the peer is this process, so an invoked method runs the handler registered on it.</summary>
public partial class ZRpc
{
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        ZPackage pkg = new ZPackage();
        Serialize(parameters, pkg);
        Call(f, this, new ZPackage(pkg.GetArray()));
    }

    /// <summary>Runs the handler with the first argument given and the rest read from the package by the handler's types.</summary>
    internal static void Call(Delegate f, object first, ZPackage pkg)
    {
        ParameterInfo[] types = f.GetType().GetMethod("Invoke").GetParameters();
        object[] args = new object[types.Length];
        args[0] = first;
        for (int i = 1; i < types.Length; i++) args[i] = Read(types[i].ParameterType, pkg);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    internal static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case List<string> v:
                    pkg.Write(v.Count);
                    foreach (string s in v) pkg.Write(s);
                    break;
                default: throw new ArgumentException("Unsupported RPC parameter type " + p?.GetType());
            }
        }
    }

    private static object Read(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(List<string>))
        {
            int count = pkg.ReadInt();
            var list = new List<string>(count);
            for (int i = 0; i < count; i++) list.Add(pkg.ReadString());
            return list;
        }
        throw new ArgumentException("Unsupported RPC parameter type " + type);
    }
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Sends to the server, which is this process.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.GetUID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>
    /// Delivers the call to the target peer: everybody or this process runs it here, any other peer id
    /// names no connected peer and the call is dropped. A ZDO target runs the RPC of that object's ZNetView.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) return;
        ZPackage pkg = new ZPackage();
        ZRpc.Serialize(parameters, pkg);
        int hash = methodName.GetStableHashCode();
        long sender = ZNet.GetUID();
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(hash, out Delegate f)) ZRpc.Call(f, sender, new ZPackage(pkg.GetArray()));
            return;
        }
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(targetZDO) : null;
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        if (view) view.HandleRoutedRPC(sender, hash, new ZPackage(pkg.GetArray()));
    }
}
