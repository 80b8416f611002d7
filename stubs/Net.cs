// Stand-in for the game's networking: ZPackage (binary writer and reader), ZDOID, ZRpc over a TCP
// stream on loopback (length-prefixed frames: method hash, then the package), ZNet (host, dedicated
// server or client; peers, reference positions) and ZRoutedRpc (routed messages through the
// server). There is no ZDO replication: every process loads the same world file.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object? other) => other is ZDOID id && this == id;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public sealed class ZPackage
{
    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public void Write(int value) => _writer.Write(value);
    public void Write(long value) => _writer.Write(value);
    public void Write(bool value) => _writer.Write(value);
    public void Write(float value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value);

    public void Write(byte[] value)
    {
        _writer.Write(value.Length);
        _writer.Write(value);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public void Write(ZDOID id)
    {
        _writer.Write(id.UserID);
        _writer.Write(id.ID);
    }

    public void Write(Vector3 value)
    {
        _writer.Write(value.x);
        _writer.Write(value.y);
        _writer.Write(value.z);
    }

    public void Write(Quaternion value)
    {
        _writer.Write(value.x);
        _writer.Write(value.y);
        _writer.Write(value.z);
        _writer.Write(value.w);
    }

    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public bool ReadBool() => _reader.ReadBoolean();
    public float ReadSingle() => _reader.ReadSingle();
    public string ReadString() => _reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = _reader.ReadInt32();
        if (length < 0 || length > _stream.Length - _stream.Position) throw new EndOfStreamException();
        return _reader.ReadBytes(length);
    }

    public ZPackage ReadPackage() => new(ReadByteArray());
    public ZDOID ReadZDOID() => new(_reader.ReadInt64(), _reader.ReadUInt32());
    public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public byte[] GetArray() => _stream.ToArray();
    public int GetPos() => (int)_stream.Position;
    public void SetPos(int position) => _stream.Position = position;

    internal void WriteParameter(object value)
    {
        switch (value)
        {
            case ZPackage package: Write(package); break;
            case int number: Write(number); break;
            case long number: Write(number); break;
            case bool flag: Write(flag); break;
            case float number: Write(number); break;
            case Vector3 vector: Write(vector); break;
            case ZDOID id: Write(id); break;
            // Only these types are written, and anything else throws, including strings, which the
            // game's own RPC serializer accepts.
            default: throw new ArgumentException("Unsupported RPC parameter " + value.GetType());
        }
    }

    internal T ReadParameter<T>()
    {
        // Only ZPackage, long and Vector3 can be read back, so Register on either RPC class works
        // with no other parameter type here.
        object value = typeof(T) == typeof(ZPackage) ? ReadPackage()
            : typeof(T) == typeof(long) ? ReadLong()
            : typeof(T) == typeof(Vector3) ? ReadVector3()
            : throw new ArgumentException("Unsupported RPC parameter " + typeof(T));
        return (T)value;
    }
}

/// <summary>
/// One connection: frames are read on a background thread and handled on the main thread when
/// polled.
/// </summary>
public sealed class ZRpc : IDisposable
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly ConcurrentQueue<byte[]> _inbox = new();
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> _handlers = new();
    private readonly object _writeLock = new();
    private volatile bool _closed;

    public ZRpc(TcpClient client)
    {
        _client = client;
        _client.NoDelay = true;
        _stream = client.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "ZRpc" }.Start();
    }

    public bool IsConnected() => !_closed || !_inbox.IsEmpty;

    public void Register<T>(string method, Action<ZRpc, T> handler) =>
        _handlers[method.GetStableHashCode()] = (rpc, package) => handler(rpc, package.ReadParameter<T>());

    public void Invoke(string method, params object[] parameters)
    {
        if (_closed) return;
        ZPackage package = new();
        package.Write(method.GetStableHashCode());
        foreach (object parameter in parameters) package.WriteParameter(parameter);
        byte[] data = package.GetArray();
        try
        {
            lock (_writeLock)
            {
                _stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                _stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            _closed = true;
        }
    }

    /// <summary>
    /// Handles the frames that have arrived; unknown methods are dropped.
    /// </summary>
    public void Poll()
    {
        while (_inbox.TryDequeue(out byte[]? data))
        {
            ZPackage package = new(data);
            if (_handlers.TryGetValue(package.ReadInt(), out Action<ZRpc, ZPackage>? handler)) handler(this, package);
        }
    }

    private void ReadLoop()
    {
        try
        {
            byte[] header = new byte[4];
            while (ReadExactly(header))
            {
                int length = BitConverter.ToInt32(header, 0);
                if (length < 4 || length > 16 * 1024 * 1024) break;
                byte[] data = new byte[length];
                if (!ReadExactly(data)) break;
                _inbox.Enqueue(data);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
        {
        }
        _closed = true;
    }

    private bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int count = _stream.Read(buffer, read, buffer.Length - read);
            if (count == 0) return false;
            read += count;
        }
        return true;
    }

    public void Dispose()
    {
        _closed = true;
        _client.Close();
    }
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc = null!;
    public long m_uid;
    public Vector3 m_refPos;
    internal bool Ready;
    public bool IsReady() => Ready;
}

/// <summary>
/// Host (server with a local player), dedicated server (listens, no player) or client (connects).
/// At connect both sides send their UID; the peer is then ready and OnNewConnection runs. A
/// client reports its reference position every frame.
/// </summary>
public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance = null!;
    private static readonly long Uid = (Guid.NewGuid().GetHashCode() & 0x7fffffffL) + 1L;
    private readonly List<ZNetPeer> _peers = new();
    private Vector3 _referencePosition;
    private TcpListener? _listener;
    internal bool Server = true;
    internal bool Dedicated;
    internal string WorldName = "";

    public static long GetUID() => Uid;
    public bool IsServer() => Server;
    public bool IsDedicated() => Dedicated;
    public string GetWorldName() => WorldName;
    public Vector3 GetReferencePosition() => _referencePosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetReferencePosition(Vector3 pos) => _referencePosition = pos;

    public List<ZNetPeer> GetPeers() => _peers.ToList();
    public ZNetPeer? GetPeer(long uid) => _peers.FirstOrDefault(peer => peer.Ready && peer.m_uid == uid);
    public ZNetPeer? GetServerPeer() => Server ? null : _peers.FirstOrDefault(peer => peer.Ready);
    public ZRpc? GetServerRPC() => GetServerPeer()?.m_rpc;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc(this);
    }

    internal void Listen(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
    }

    internal void Connect(string host, int port)
    {
        Server = false;
        AddPeer(new TcpClient(host, port));
    }

    private void AddPeer(TcpClient client)
    {
        ZNetPeer peer = new() { m_rpc = new ZRpc(client) };
        peer.m_rpc.Register<long>("PeerInfo", (_, uid) =>
        {
            if (peer.Ready) return;
            peer.m_uid = uid;
            peer.Ready = true;
            OnNewConnection(peer);
        });
        _peers.Add(peer);
        peer.m_rpc.Invoke("PeerInfo", Uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("RoutedRPC", ZRoutedRpc.instance.RPC_RoutedRPC);
        peer.m_rpc.Register<Vector3>("RefPos", (_, position) => peer.m_refPos = position);
    }

    /// <summary>
    /// Accepts new connections, handles what arrived, drops closed peers, and on a client sends the
    /// reference position.
    /// </summary>
    internal void Poll()
    {
        while (_listener != null && _listener.Pending()) AddPeer(_listener.AcceptTcpClient());
        foreach (ZNetPeer peer in _peers.ToList())
        {
            peer.m_rpc.Poll();
            if (peer.m_rpc.IsConnected()) continue;
            _peers.Remove(peer);
            peer.m_rpc.Dispose();
        }
        if (!Server) GetServerRPC()?.Invoke("RefPos", _referencePosition);
    }

    private void OnDestroy()
    {
        _listener?.Stop();
        foreach (ZNetPeer peer in _peers) peer.m_rpc.Dispose();
        _peers.Clear();
    }
}

/// <summary>
/// A routed package holds message id, sender, target, target ZDOID and method hash, then the
/// parameters. Messages go between a client and the server; one addressed to this process is
/// handled at once.
/// </summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance = null!;
    private readonly ZNet _net;
    private readonly Dictionary<int, Action<long, ZPackage>> _functions = new();
    private long _nextId;

    public ZRoutedRpc(ZNet net)
    {
        _net = net;
    }

    public void Register<T>(string name, Action<long, T> function) =>
        _functions[name.GetStableHashCode()] = (sender, parameters) => function(sender, parameters.ReadParameter<T>());

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(_net.IsServer() ? ZNet.GetUID() : _net.GetServerPeer()?.m_uid ?? 0L, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage arguments = new();
        foreach (object parameter in parameters) arguments.WriteParameter(parameter);
        ZPackage routed = new();
        routed.Write(++_nextId);
        routed.Write(ZNet.GetUID());
        routed.Write(targetPeerID);
        routed.Write(ZDOID.None);
        routed.Write(methodName.GetStableHashCode());
        routed.Write(arguments);
        if (targetPeerID == ZNet.GetUID())
        {
            routed.SetPos(0);
            Handle(routed);
            return;
        }
        // The game treats target 0 as a broadcast to every peer. Here it matches no peer, because
        // every UID is at least 1, so the server drops the message. A client still sends it to the
        // server, which then runs it itself.
        if (_net.IsServer()) _net.GetPeer(targetPeerID)?.m_rpc.Invoke("RoutedRPC", routed);
        else _net.GetServerRPC()?.Invoke("RoutedRPC", routed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => Handle(pkg);

    private void Handle(ZPackage pkg)
    {
        // The message id, target and ZDOID are read only to skip past them. Every message that
        // reaches this process runs here, whereas the game's server forwards a message addressed
        // to another peer on to that peer.
        pkg.ReadLong();
        long sender = pkg.ReadLong();
        pkg.ReadLong();
        pkg.ReadZDOID();
        int method = pkg.ReadInt();
        ZPackage parameters = pkg.ReadPackage();
        if (_functions.TryGetValue(method, out Action<long, ZPackage>? function)) function(sender, parameters);
    }
}
