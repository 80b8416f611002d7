using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

/// <summary>
/// The other end of a loopback connection, speaking the stand-in's wire protocol from the test:
/// a client of the server under test, or the server that the client under test connects to.
/// Routed messages and peer RPCs that arrive go to the handlers set in On and OnDirect.
/// </summary>
public sealed class FakePeer : IDisposable
{
    private readonly TcpListener? _listener;
    private readonly Dictionary<int, Action<long, ZPackage>> _routed = new();
    private ZRpc? _rpc;
    private long _nextMessage;

    private FakePeer(TcpListener? listener, long uid)
    {
        _listener = listener;
        Uid = uid;
    }

    public long Uid { get; }

    public long RemoteUid { get; private set; }

    public int Port => ((IPEndPoint)_listener!.LocalEndpoint).Port;

    public static FakePeer Connect(int port, long uid = 4242L)
    {
        FakePeer peer = new(null, uid);
        peer.Attach(new TcpClient("127.0.0.1", port));
        return peer;
    }

    /// <summary>
    /// Listens on a free loopback port.
    /// </summary>
    public static FakePeer Listen()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        return new FakePeer(listener, 4242L);
    }

    public void Accept() => Attach(_listener!.AcceptTcpClient());

    private void Attach(TcpClient client)
    {
        _rpc = new ZRpc(client);
        _rpc.Register<long>("PeerInfo", (_, uid) => RemoteUid = uid);
        _rpc.Register<ZPackage>("RoutedRPC", (_, package) =>
        {
            package.ReadLong();
            long sender = package.ReadLong();
            package.ReadLong();
            package.ReadZDOID();
            int method = package.ReadInt();
            if (_routed.TryGetValue(method, out Action<long, ZPackage>? handler)) handler(sender, package.ReadPackage().ReadPackage());
        });
        _rpc.Invoke("PeerInfo", Uid);
    }

    public void On(string method, Action<long, ZPackage> handler) => _routed[method.GetStableHashCode()] = handler;

    public void OnDirect(string method, Action<ZPackage> handler) => _rpc!.Register<ZPackage>(method, (_, package) => handler(package));

    public void SendDirect(string method, object parameter) => _rpc!.Invoke(method, parameter);

    /// <summary>
    /// A routed package as the stand-in lays it out: message id, sender, target, target ZDOID and
    /// method hash, then the parameters.
    /// </summary>
    public void SendRouted(string method, ZPackage parameters, long? sender = null, long? target = null)
    {
        ZPackage arguments = new();
        arguments.Write(parameters);
        ZPackage routed = new();
        routed.Write(++_nextMessage);
        routed.Write(sender ?? Uid);
        routed.Write(target ?? RemoteUid);
        routed.Write(ZDOID.None);
        routed.Write(method.GetStableHashCode());
        routed.Write(arguments);
        _rpc!.Invoke("RoutedRPC", routed);
    }

    /// <summary>
    /// Runs host frames and handles what arrives, for the time given.
    /// </summary>
    public void Exchange(float seconds)
    {
        float until = Time.realtimeSinceStartup + seconds;
        do
        {
            GameHost.Advance(0f);
            System.Threading.Thread.Sleep(1);
            _rpc?.Poll();
        } while (Time.realtimeSinceStartup < until);
    }

    /// <summary>
    /// Runs host frames and handles what arrives until the condition holds, for up to 10 s of real
    /// time.
    /// </summary>
    public void Until(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > 10) throw new TimeoutException("Nothing arrived in time");
            Exchange(0f);
        }
    }

    public static ZPackage Package(params object[] values)
    {
        ZPackage package = new();
        foreach (object value in values) package.WriteParameter(value);
        return package;
    }

    public void Dispose()
    {
        _rpc?.Dispose();
        _listener?.Stop();
    }
}
