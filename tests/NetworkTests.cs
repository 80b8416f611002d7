/*
 * Tests the protocol between client and server of the portal network. One test runs a dedicated
 * server as a separate process and travels through it in real time. The others put a FakePeer on
 * one side; it sends direct and routed packages, can forge sender ids, and waits for replies with
 * Until. The client must take only current, in-range state, and routed messages only from the
 * server. The server must answer only the peer that really sent a request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public sealed class NetworkTests : WorldTest
{
    private static string Recipe() => string.Join(", ", ObjectDB.instance.GetAllBuildPieces(true)
        .First(piece => piece.name == "portal_wood").m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));

    private static ZDOID PortalId(string name) =>
        ZDOMan.instance.GetPortalList().First(zdo => zdo.GetString(ZDOVars.s_tag) == name).m_uid;

    /// <summary>
    /// Opens a TCP connection to the local port and disposes it at once. A SocketException, such as
    /// a refused connection, means nothing is listening yet.
    /// </summary>
    private static bool Listening(int port)
    {
        try
        {
            using System.Net.Sockets.TcpClient probe = new("127.0.0.1", port);
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// The example as a dedicated server in its own process, and this process its client, both in
    /// real time.
    /// </summary>
    [Fact]
    public void ClientTravelsThroughADedicatedServerThatOwnsTheSettings()
    {
        int port = FreePort();
        string serverFolder = Path.Combine(Folder, "server");
        string serverConfig = Path.Combine(serverFolder, "BepInEx", "config", VellaTra.PortalNetworkPlugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(serverConfig)!);
        // The server's file sets multiplier 2 and a 3 s selection timeout while the client keeps
        // its defaults, so seeing these values proves the server's settings win.
        File.WriteAllText(serverConfig, "[Balance]\nPortalCostMultiplier = 2\n[General]\nSelectionTimeout = 3\n");
        ProcessStartInfo start = new("dotnet", $"Example.dll --server {port} --dir {serverFolder} --world world.txt")
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
        using Process server = Process.Start(start)!;
        // An empty handler together with BeginOutputReadLine keeps draining the redirected output,
        // so the child never blocks on a full pipe.
        server.OutputDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        GameHost.RealTime = true;
        try
        {
            // Polls every 100 ms, for at most 300 attempts (about 30 s), until the server opens
            // its port. Start runs either way.
            for (int attempt = 0; attempt < 300 && !Listening(port); attempt++) System.Threading.Thread.Sleep(100);
            Start(connect: "127.0.0.1:" + port);
            Assert.Contains("Server confirmed portal network enabled", Log);
            // The base 20 Wood times the server's 2 gives 40.
            Assert.Equal("Wood x40, Resin x14, Stone x6", Recipe());
            Run("enter Meadows", "wait 2");
            ClickPin("Forest");
            Wait(3f);
            // The arrival point, one unit in front of and one unit above Forest, becomes the
            // logout point.
            Assert.Equal(PortalPosition("Forest") + Vector3.forward + Vector3.up, Game.instance.GetPlayerProfile().GetLogoutPoint());
            // Entering Forest opens the choice again, and the 5 s wait outlasts the server's 3 s
            // limit.
            Assert.Contains("Time to choose ran out", Run("enter Forest", "wait 5"));
            Run("wait 2", "enter Forest", "wait 2");
            // Turns the network off in the server's file while the player is choosing after the
            // last entry. The Replace only has an effect if the file by then holds the line
            // Enabled = true.
            File.WriteAllText(serverConfig, File.ReadAllText(serverConfig).Replace("Enabled = true", "Enabled = false"));
            Assert.Contains("Portal network disabled by the server; returning to origin", Run("wait 2"));
            Wait(1f);
            // The return puts the player exactly on the Forest portal, the origin of this trip,
            // not at the arrival point in front of it.
            Assert.Equal(PortalPosition("Forest"), Player.transform.position);
        }
        finally
        {
            // Always restores simulated time and stops the server. Its standard input is closed,
            // and if it has not exited after 5 s its whole process tree is killed.
            GameHost.RealTime = false;
            server.StandardInput.Close();
            if (!server.WaitForExit(5000)) server.Kill(true);
        }
    }

    /// <summary>
    /// Packets on one connection are handled in order: once the last one's multiplier shows in the
    /// recipe, a refused packet before it shows as a missing log line.
    /// </summary>
    [Fact]
    public void ClientIgnoresStateOfAnotherProtocolOutOfRangeOrOlder()
    {
        using FakePeer server = FakePeer.Listen();
        // With settle: false the client starts without waiting, so the fake server can accept the
        // connection and drive the exchange itself.
        Start(connect: "127.0.0.1:" + server.Port, settle: false);
        server.Accept();
        server.Exchange(0.5f);
        // The fourth field is the multiplier, as the recipes show. The first packet has 5 instead
        // of 6 in the first field, another protocol. The second has 11 as its multiplier, out of
        // range. Only the third, at 6 and 5 with multiplier 3, is taken.
        server.SendDirect("MelrimexPortal2_State", FakePeer.Package(5, 1, true, 2f, 60f));
        server.SendDirect("MelrimexPortal2_State", FakePeer.Package(6, 1, true, 11f, 60f));
        server.SendDirect("MelrimexPortal2_State", FakePeer.Package(6, 5, true, 3f, 60f));
        // Reaching 20 Wood times 3 proves the third state was applied. Packets are handled in
        // order, so the two before it were handled too and refused.
        server.Until(() => Recipe() == "Wood x60, Resin x21, Stone x9");
        Assert.Equal(1, Count(Log, "Server confirmed"));
        // The second field 4 is older than the accepted 5, so this disabling state is ignored. A
        // later state at 5 with multiplier 2 is taken, which moves the recipe to 40.
        server.SendDirect("MelrimexPortal2_State", FakePeer.Package(6, 4, false, 1f, 60f));
        server.SendDirect("MelrimexPortal2_State", FakePeer.Package(6, 5, true, 2f, 60f));
        server.Until(() => Recipe() == "Wood x40, Resin x14, Stone x6");
        Assert.DoesNotContain("disabled", Log);
    }

    /// <summary>
    /// The first peer claims to be the second: were that taken, the reply would reach the second
    /// peer ahead of the reply to its own request.
    /// </summary>
    [Fact]
    public void ServerDropsRoutedMessagesWhoseSenderIsNotThePeerAndGivesTravellersTheirOwnSlots()
    {
        int port = FreePort();
        Start(serverPort: port, settle: false);
        using FakePeer first = FakePeer.Connect(port);
        using FakePeer second = FakePeer.Connect(port, 4343L);
        first.Exchange(0.5f);
        Vector3? firstSlot = null;
        List<(long Nonce, Vector3 Slot)> secondReplies = new();
        // The first peer keeps a slot only from a reply that carries its own nonce, 1.
        first.On("MelrimexPortal2_SnapshotReply", (_, reply) => firstSlot = reply.ReadLong() == 1L ? reply.ReadVector3() : null);
        second.On("MelrimexPortal2_SnapshotReply", (_, reply) => secondReplies.Add((reply.ReadLong(), reply.ReadVector3())));
        // This request is forged: its sender field names the second peer. Dropped, it gets no
        // reply; taken, it would give the second peer a reply with nonce 1 before its own.
        first.SendRouted("MelrimexPortal2_Snapshot", FakePeer.Package(1L, PortalId("Meadows")), sender: second.Uid);
        first.SendRouted("MelrimexPortal2_Snapshot", FakePeer.Package(1L, PortalId("Meadows")));
        first.Until(() => firstSlot != null);
        second.SendRouted("MelrimexPortal2_Snapshot", FakePeer.Package(2L, PortalId("Forest")));
        second.Until(() => secondReplies.Count > 0);
        Assert.Equal(2L, secondReplies[0].Nonce);
        // Different slots show that each traveller is parked at a place of its own.
        Assert.NotEqual(firstSlot, secondReplies[0].Slot);
    }

    /// <summary>
    /// The departure reply that follows the two snapshot replies shows that both were handled.
    /// </summary>
    [Fact]
    public void ClientTakesRoutedMessagesOnlyFromTheServer()
    {
        using FakePeer server = FakePeer.Listen();
        Start(connect: "127.0.0.1:" + server.Port, settle: false);
        server.Accept();
        long nonce = 0;
        long client = 0;
        // Answers the handshake directly with an enabled state, as ServeClient does in
        // TripRuleTests.
        server.OnDirect("MelrimexPortal2_Hello", _ =>
            server.SendDirect("MelrimexPortal2_HelloReply", FakePeer.Package(6, 1, true, 1f, 60f)));
        server.On("MelrimexPortal2_Snapshot", (sender, request) =>
        {
            // The sender of the routed request is the client's id, which the replies need for
            // their target.
            client = sender;
            nonce = request.ReadLong();
        });
        server.Exchange(6f);
        Run("enter Meadows");
        server.Until(() => nonce != 0);
        // A snapshot reply with the client's nonce, a slot and zero portals, so each copy the
        // client accepts logs that 0 portals were sent.
        ZPackage reply = FakePeer.Package(nonce, new Vector3(12000f, 1000f, 12000f), 0);
        // The first copy claims sender 777 instead of the server and must be dropped. The second
        // copy is genuine.
        server.SendRouted("MelrimexPortal2_SnapshotReply", reply, sender: 777L, target: client);
        server.SendRouted("MelrimexPortal2_SnapshotReply", reply, target: client);
        server.SendRouted("MelrimexPortal2_DepartReply", FakePeer.Package(nonce), target: client);
        server.Until(() => Log.Contains("Server confirmed leaving the origin area"));
        // Exactly one log line means the forged copy was ignored and the genuine one was handled.
        Assert.Equal(1, Count(Log, "Server sent 0 portals for travel"));
    }
}
