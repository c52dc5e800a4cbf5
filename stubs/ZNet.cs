// Stand-in for the game's networking and world state: ZNet (server or client session and its
// peers), ZRpc (named remote calls carrying one ZPackage, int, string or bool), ZNetPeer and
// ZoneSystem (global keys, kept in step between server and clients). Peers talk over TCP; what
// arrives is handled on the main thread when ZNet.Update runs. Not the game's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>
/// A client's Connect registers its handlers before sending PeerInfo, and the server, on that call,
/// marks the peer ready and answers with its whole key set; only ready peers get later key updates.
/// Received frames wait in each socket's queue until ZNet.Update drains accepted clients and then
/// runs every peer's ZRpc.Update, so handlers run on the thread calling Update. A client only
/// forwards key changes to its peers; its own set changes only when a GlobalKeys call from the
/// server replaces it. A peer whose reader thread has stopped is dropped in that same Update pass.
/// </summary>
public interface ISocket
{
    string GetEndPointString();
}

/// <summary>One TCP connection: length-prefixed frames, read on a background thread into a queue.</summary>
public class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly string m_endPoint;
    private readonly ConcurrentQueue<byte[]> m_received = new ConcurrentQueue<byte[]>();
    private volatile bool m_connected = true;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        m_endPoint = client.Client.RemoteEndPoint.ToString();
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    public string GetEndPointString() => m_endPoint;
    public bool IsConnected() => m_connected;
    public bool TryReceive(out byte[] frame) => m_received.TryDequeue(out frame);

    public void Send(byte[] frame)
    {
        if (!m_connected) throw new IOException("socket closed");
        lock (m_stream)
        {
            m_stream.Write(BitConverter.GetBytes(frame.Length), 0, 4);
            m_stream.Write(frame, 0, frame.Length);
        }
    }

    public void Close()
    {
        m_connected = false;
        try { m_client.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
        m_client.Close();
    }

    private void ReadLoop()
    {
        try
        {
            var header = new byte[4];
            while (ReadExactly(header))
            {
                var frame = new byte[BitConverter.ToInt32(header, 0)];
                if (!ReadExactly(frame)) break;
                m_received.Enqueue(frame);
            }
        }
        catch (Exception) { }
        m_connected = false;
    }

    private bool ReadExactly(byte[] buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = m_stream.Read(buffer, total, buffer.Length - total);
            if (read <= 0) return false;
            total += read;
        }
        return true;
    }
}

/// <summary>Named calls over a socket. A frame holds the method name, a type tag and one value.</summary>
public class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, object>> m_functions = new Dictionary<string, Action<ZRpc, object>>();

    public ZRpc(ZSocket socket) { m_socket = socket; }

    public ZSocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket.IsConnected();

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name] = (rpc, value) => f(rpc, typeof(T).IsEnum ? (T)Enum.ToObject(typeof(T), value) : (T)value);
    }

    public void Invoke(string method, params object[] parameters)
    {
        var frame = new ZPackage();
        frame.Write(method);
        object value = parameters.Length > 0 ? parameters[0] : null;
        if (value is ZPackage package) { frame.Write(0); frame.Write(package.GetArray()); }
        else if (value is string text) { frame.Write(1); frame.Write(text); }
        else if (value is bool flag) { frame.Write(2); frame.Write(flag); }
        else if (value != null) { frame.Write(3); frame.Write(Convert.ToInt32(value)); }
        else frame.Write(4);
        m_socket.Send(frame.GetArray());
    }

    /// <summary>Runs the handlers of everything received so far; calls with no handler are dropped.</summary>
    public void Update()
    {
        byte[] data;
        while (m_socket.TryReceive(out data))
        {
            var frame = new ZPackage(data);
            string method = frame.ReadString();
            int tag = frame.ReadInt();
            object value = tag == 0 ? new ZPackage(frame.ReadByteArray()) : tag == 1 ? frame.ReadString() : tag == 2 ? frame.ReadBool() : tag == 3 ? (object)frame.ReadInt() : null;
            Action<ZRpc, object> f;
            if (m_functions.TryGetValue(method, out f)) f(this, value);
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    internal bool m_ready;

    public ZNetPeer(ZSocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => m_ready;
}

/// <summary>
/// A world session. StartServer opens the world (listening on 127.0.0.1 when a port is given);
/// Connect joins one as a client. Update accepts connections, runs received calls and drops
/// closed peers.
/// </summary>
public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, ErrorVersion }

    public static ZNet instance;

    private bool m_isServer;
    private bool m_isDedicated;
    private string m_worldName = "";
    private long m_worldUID;
    private TcpListener m_listener;
    private readonly ConcurrentQueue<TcpClient> m_accepted = new ConcurrentQueue<TcpClient>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() { instance = this; }

    public void StartServer(string worldName, int port, bool dedicated)
    {
        m_isServer = true;
        m_isDedicated = dedicated;
        m_worldName = worldName;
        m_worldUID = WorldUID(worldName);
        if (port <= 0) return;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(AcceptLoop) { IsBackground = true }.Start();
    }

    /// <summary>Joins a server; the new peer goes through OnNewConnection, then the player's peer info is sent.</summary>
    public void Connect(string host, int port, string playerName)
    {
        ZNetPeer peer = new ZNetPeer(new ZSocket(new TcpClient(host, port)));
        m_peers.Add(peer);
        OnNewConnection(peer);
        var info = new ZPackage();
        info.Write(playerName);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    /// <summary>The same world name always gives the same non-zero uid.</summary>
    private static long WorldUID(string worldName)
    {
        long hash = 1125899906842597L;
        foreach (char c in worldName) hash = 31 * hash + c;
        return hash == 0 ? 1 : Math.Abs(hash);
    }

    private void AcceptLoop()
    {
        try { while (true) m_accepted.Enqueue(m_listener.AcceptTcpClient()); }
        catch (Exception) { }
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);

    public void Update()
    {
        TcpClient client;
        while (m_accepted.TryDequeue(out client))
        {
            ZNetPeer peer = new ZNetPeer(new ZSocket(client));
            m_peers.Add(peer);
            OnNewConnection(peer);
        }
        foreach (ZNetPeer peer in GetPeers())
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected()) Disconnect(peer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        if (m_isServer)
        {
            peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
            peer.m_rpc.Register<ZPackage>("SetGlobalKey", (rpc, pkg) => ZoneSystem.instance.SetGlobalKey(pkg.ReadString()));
            peer.m_rpc.Register<ZPackage>("RemoveGlobalKey", (rpc, pkg) => ZoneSystem.instance.RemoveGlobalKey(pkg.ReadString()));
        }
        else
        {
            peer.m_rpc.Register<ConnectionStatus>("Error", RPC_Error);
            peer.m_rpc.Register<ZPackage>("GlobalKeys", (rpc, pkg) => ZoneSystem.instance.RPC_GlobalKeys(pkg));
        }
    }

    /// <summary>Server: the client's peer info marks it ready, and it gets the world's global keys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_ready = true;
        ZoneSystem.instance.SendGlobalKeys(peer);
    }

    private void RPC_Error(ZRpc rpc, ConnectionStatus error)
    {
        Console.Out.WriteLine("connection error: " + error);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_rpc.GetSocket().Close();
        Console.Out.WriteLine(m_isServer ? "peer disconnected: " + peer.m_socket.GetEndPointString() : "disconnected from the server");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (ZNetPeer peer in GetPeers()) Disconnect(peer);
        if (m_listener != null) m_listener.Stop();
        if (instance == this) instance = null;
    }
}

/// <summary>
/// The world's global keys, stored lowercase. The server's set is sent to every ready peer when
/// it changes; a client that sets or removes a key asks the server to do it.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    public void SetGlobalKey(string name) => ChangeKey("SetGlobalKey", name, true);
    public void RemoveGlobalKey(string name) => ChangeKey("RemoveGlobalKey", name, false);

    private void ChangeKey(string method, string name, bool add)
    {
        name = name.ToLowerInvariant();
        ZNet net = ZNet.instance;
        if (net != null && !net.IsServer())
        {
            var pkg = new ZPackage();
            pkg.Write(name);
            foreach (ZNetPeer server in net.GetPeers()) server.m_rpc.Invoke(method, pkg);
            return;
        }
        if (add ? !m_globalKeys.Add(name) : !m_globalKeys.Remove(name)) return;
        if (net != null) foreach (ZNetPeer peer in net.GetPeers()) if (peer.IsReady()) SendGlobalKeys(peer);
    }

    internal void SendGlobalKeys(ZNetPeer peer)
    {
        var pkg = new ZPackage();
        pkg.Write(m_globalKeys.Count);
        foreach (string key in m_globalKeys) pkg.Write(key);
        try { peer.m_rpc.Invoke("GlobalKeys", pkg); } catch (IOException) { }
    }

    internal void RPC_GlobalKeys(ZPackage pkg)
    {
        m_globalKeys.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_globalKeys.Add(pkg.ReadString());
    }

    public class ZoneVegetation
    {
        public bool m_enable = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public int m_quantity;
        public string m_prefabName = "";
        public Heightmap.Biome m_biome;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
    }
}
