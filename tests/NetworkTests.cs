using System;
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
        string serverFolder = Path.Combine(Folder, "server");
        string serverConfig = Path.Combine(serverFolder, "BepInEx", "config", VellaTra.PortalNetworkPlugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(serverConfig)!);
        File.WriteAllText(serverConfig, "[Balance]\nPortalCostMultiplier = 2\n[General]\nSelectionTimeout = 3\n");
        ProcessStartInfo start = new("dotnet", $"Example.dll --server 47320 --dir {serverFolder} --world world.txt")
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
        using Process server = Process.Start(start)!;
        server.OutputDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        GameHost.RealTime = true;
        try
        {
            for (int attempt = 0; attempt < 300 && !Listening(47320); attempt++) System.Threading.Thread.Sleep(100);
            Start(connect: "127.0.0.1:47320");
            Assert.Contains("Server confirmed portal network enabled", Log);
            Assert.Equal("Wood x40, Resin x14, Stone x6", Recipe());
            Run("enter Meadows", "wait 2");
            ClickPin("Forest");
            Wait(3f);
            Assert.Equal(PortalPosition("Forest") + Vector3.forward + Vector3.up, Game.instance.GetPlayerProfile().GetLogoutPoint());
            Assert.Contains("Time to choose ran out", Run("enter Forest", "wait 5"));
            Run("wait 2", "enter Forest", "wait 2");
            File.WriteAllText(serverConfig, File.ReadAllText(serverConfig).Replace("Enabled = true", "Enabled = false"));
            Assert.Contains("Portal network disabled by the server; returning to origin", Run("wait 2"));
            Wait(1f);
            Assert.Equal(PortalPosition("Forest"), Player.transform.position);
        }
        finally
        {
            GameHost.RealTime = false;
            server.StandardInput.Close();
            server.WaitForExit(5000);
        }
    }

    [Fact]
    public void ClientIgnoresStateOfAnotherProtocolOutOfRangeOrOlder()
    {
        using FakePeer server = FakePeer.Listen(47321);
        Start(connect: "127.0.0.1:47321", settle: false);
        server.Accept();
        server.Exchange(0.5f);
        server.SendDirect("MelrimexPortal2_State", FakePeer.Package(5, 1, true, 2f, 60f));
        server.SendDirect("MelrimexPortal2_State", FakePeer.Package(6, 1, true, 11f, 60f));
        server.Exchange(0.5f);
        Assert.DoesNotContain("Server confirmed", Log);
        server.SendDirect("MelrimexPortal2_State", FakePeer.Package(6, 5, true, 2f, 60f));
        server.Exchange(0.5f);
        Assert.Contains("Server confirmed portal network enabled", Log);
        server.SendDirect("MelrimexPortal2_State", FakePeer.Package(6, 4, false, 1f, 60f));
        server.Exchange(0.5f);
        Assert.DoesNotContain("disabled", Log);
        Assert.Equal("Wood x40, Resin x14, Stone x6", Recipe());
    }

    [Fact]
    public void ServerDropsRoutedMessagesWhoseSenderIsNotThePeerAndGivesTravellersTheirOwnSlots()
    {
        Start(serverPort: 47322, settle: false);
        using FakePeer first = FakePeer.Connect(47322);
        using FakePeer second = FakePeer.Connect(47322, 4343L);
        first.Exchange(0.5f);
        Vector3? firstSlot = null;
        Vector3? secondSlot = null;
        first.On("MelrimexPortal2_SnapshotReply", (_, reply) => firstSlot = reply.ReadLong() == 1L ? reply.ReadVector3() : null);
        second.On("MelrimexPortal2_SnapshotReply", (_, reply) => secondSlot = reply.ReadLong() == 2L ? reply.ReadVector3() : null);
        first.SendRouted("MelrimexPortal2_Snapshot", FakePeer.Package(1L, PortalId("Meadows")), sender: 999L);
        first.Exchange(0.3f);
        Assert.Null(firstSlot);
        first.SendRouted("MelrimexPortal2_Snapshot", FakePeer.Package(1L, PortalId("Meadows")));
        second.SendRouted("MelrimexPortal2_Snapshot", FakePeer.Package(2L, PortalId("Forest")));
        first.Exchange(0.3f);
        second.Exchange(0.3f);
        first.Exchange(0.3f);
        Assert.NotNull(firstSlot);
        Assert.NotNull(secondSlot);
        Assert.NotEqual(firstSlot, secondSlot);
    }

    [Fact]
    public void ClientTakesRoutedMessagesOnlyFromTheServer()
    {
        using FakePeer server = FakePeer.Listen(47323);
        Start(connect: "127.0.0.1:47323", settle: false);
        server.Accept();
        long nonce = 0;
        long client = 0;
        server.OnDirect("MelrimexPortal2_Hello", _ =>
            server.SendDirect("MelrimexPortal2_HelloReply", FakePeer.Package(6, 1, true, 1f, 60f)));
        server.On("MelrimexPortal2_Snapshot", (sender, request) =>
        {
            client = sender;
            nonce = request.ReadLong();
        });
        server.Exchange(6f);
        Run("enter Meadows");
        server.Exchange(0.3f);
        ZPackage reply = FakePeer.Package(nonce, new Vector3(12000f, 1000f, 12000f), 0);
        server.SendRouted("MelrimexPortal2_SnapshotReply", reply, sender: 777L, target: client);
        server.Exchange(0.3f);
        Assert.DoesNotContain("Server sent", Log);
        server.SendRouted("MelrimexPortal2_SnapshotReply", reply, target: client);
        server.Exchange(0.3f);
        Assert.Contains("Server sent 0 portals for travel", Log);
    }
}
