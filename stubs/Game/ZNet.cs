/*
 * Stand-in for the game's network: ZNet (ZNet.instance, set in Awake; server or client as the host
 * sets m_isServer; its peers; the admin list), ZNetPeer (a connected peer: m_rpc, m_uid), ZRpc (named
 * remote calls) and ISocket (a connection, only its host name). Nothing listens on a socket: two
 * ZRpc objects are joined with ZRpc.Connect(a, b); Invoke on one queues the call for the other, and
 * ZRpc.DeliverAll (called by ZNet.Update every frame, tests may call it too) runs the handlers
 * registered under that name on the receiving side, with the receiving ZRpc as first argument.
 * ZNet.Awake also creates ZDOMan.instance for the session m_sessionID (1: Awake runs on
 * AddComponent, before the host can change it; a host wanting another uid then calls
 * `new ZDOMan(uid)` itself and sets m_sessionID to match).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    private static ZNet s_instance;

    public static ZNet instance => s_instance != null ? s_instance : null;

    /// <summary>Host switch: this machine is the server (true) or a client (false).</summary>
    public bool m_isServer = true;

    /// <summary>This session's uid; the records it creates carry it.</summary>
    public long m_sessionID = 1L;

    /// <summary>Connected peers: on a client the first one is the server.</summary>
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    /// <summary>Host names (ISocket.GetHostName) that IsAdmin accepts.</summary>
    public List<string> m_adminList = new List<string>();

    public void Awake()
    {
        s_instance = this;
        new ZDOMan(m_sessionID);
    }

    public void OnDestroy()
    {
        if (s_instance != this) return;
        s_instance = null;
        ZDOMan.instance = null;
    }

    public void Update() => ZRpc.DeliverAll();

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_rpc == rpc) return peer;
        return null;
    }

    /// <summary>The server's peer on a client, null on the server.</summary>
    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
}

public class ZNetPeer
{
    public ZNetPeer(ZRpc rpc, long uid)
    {
        m_rpc = rpc;
        m_uid = uid;
    }

    public ZRpc m_rpc;

    public long m_uid;
}

public interface ISocket
{
    string GetHostName();
}

public class ZRpc
{
    private sealed class HostSocket : ISocket
    {
        private readonly string m_hostName;

        public HostSocket(string hostName) => m_hostName = hostName;

        public string GetHostName() => m_hostName;
    }

    private static readonly List<(ZRpc target, string method, object[] args)> s_queue =
        new List<(ZRpc target, string method, object[] args)>();

    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private readonly ISocket m_socket;
    private ZRpc m_remote;

    /// <summary>One end of a connection; hostName is what GetSocket().GetHostName() returns.</summary>
    public ZRpc(string hostName) => m_socket = new HostSocket(hostName);

    /// <summary>Joins two ends: each one's Invoke reaches the other's handlers.</summary>
    public static void Connect(ZRpc a, ZRpc b)
    {
        a.m_remote = b;
        b.m_remote = a;
    }

    public ISocket GetSocket() => m_socket;

    public void Register(string name, Action<ZRpc> f) => m_functions[name] = f;

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = f;

    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name] = f;

    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name] = f;

    public void Unregister(string name) => m_functions.Remove(name);

    /// <summary>Queues the call for the connected end (dropped when there is none).</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote != null) s_queue.Add((m_remote, method, parameters));
    }

    /// <summary>Runs every queued call, including calls queued while delivering.</summary>
    public static void DeliverAll()
    {
        while (s_queue.Count > 0)
        {
            var (target, method, args) = s_queue[0];
            s_queue.RemoveAt(0);
            if (!target.m_functions.TryGetValue(method, out Delegate f)) continue;
            var full = new object[args.Length + 1];
            full[0] = target;
            Array.Copy(args, 0, full, 1, args.Length);
            f.DynamicInvoke(full);
        }
    }

    /// <summary>Drops every queued call (for a host starting afresh).</summary>
    public static void ClearQueue() => s_queue.Clear();
}
