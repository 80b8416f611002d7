using System.Linq;
using UnityEngine;
using Xunit;

public sealed class TripTests : WorldTest
{
    [Fact]
    public void TripFromOnePortalToAPinnedOneLandsInFrontOfIt()
    {
        Start();
        Run("enter Meadows", "wait 3");
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Assert.Equal(new Vector3(12000f, 1000f, 12000f), Player.transform.position);
        Assert.Equal(3, Minimap.instance.Pins.Count);
        Assert.Contains(Minimap.instance.Pins, pin => pin.m_name == "Unnamed portal");
        Assert.Equal(PortalPosition("Meadows"), Game.instance.GetPlayerProfile().GetLogoutPoint());
        ClickPin("Forest");
        Wait(5f);
        Vector3 arrival = PortalPosition("Forest") + Vector3.forward + Vector3.up;
        Assert.Equal(new Vector2(arrival.x, arrival.z), new Vector2(Player.transform.position.x, Player.transform.position.z));
        Assert.Equal(arrival, Game.instance.GetPlayerProfile().GetLogoutPoint());
        Assert.Equal(1f, Game.instance.GetPlayerProfile().GetStat(PlayerStatType.PortalsUsed));
    }

    [Fact]
    public void ParkedPlayerStaysAtTheSlotAndLogsOutAtTheOrigin()
    {
        Start();
        Run("enter Meadows", "wait 3", "wait 2");
        Assert.Equal(new Vector3(12000f, 1000f, 12000f), Player.transform.position);
        Run("logout");
        Assert.Equal(PortalPosition("Meadows"), Game.instance.GetPlayerProfile().GetLogoutPoint());
    }

    [Fact]
    public void EscapeCancelsTheTripBackToTheOrigin()
    {
        Start();
        string output = Run("enter Meadows", "wait 3", "key Escape", "wait 5");
        Assert.Contains("Travel cancelled", output);
        Assert.Equal(PortalPosition("Meadows"), Player.transform.position);
        Assert.Equal(0f, Game.instance.GetPlayerProfile().GetStat(PlayerStatType.PortalsUsed));
    }

    [Fact]
    public void ChoiceTimesOutAfterSelectionTimeout()
    {
        Start();
        SetSetting("SelectionTimeout", "2");
        Wait(1.5f);
        string output = Run("enter Meadows", "wait 3", "wait 3");
        Assert.Contains("Time to choose ran out", output);
        Wait(3f);
        Assert.Equal(PortalPosition("Meadows"), Player.transform.position);
    }

    [Fact]
    public void PreTripChecksBlockWithTheGamesMessages()
    {
        Start();
        Assert.Contains("$msg_blocked", Run("globalkey NoPortals", "enter Meadows", "wait 2"));
        Assert.NotEqual(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Run("globalkey NoPortals off", "globalkey NoBossPortals", "boss on");
        Assert.Contains("$msg_blockedbyboss", Run("enter Meadows", "wait 2"));
        Run("boss off", "globalkey activeBosses 1");
        Assert.Contains("$msg_blockedbyboss", Run("enter Meadows", "wait 2"));
        Run("globalkey activeBosses off", "carry Copper");
        Assert.Contains("$msg_noteleport", Run("enter Meadows", "wait 2"));
        Run("enter Harbor", "wait 3");
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Run("key Escape", "wait 5", "drop Copper");
        WorldAdvancementProgression.Patch_TeleportWorld_Teleport.Allowed = false;
        Run("enter Harbor", "wait 3");
        Assert.NotEqual(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Assert.Equal(PortalPosition("Harbor"), Player.transform.position);
    }

    [Fact]
    public void DeathWhileChoosingPutsPlayerAndTombstoneAtTheOrigin()
    {
        Start();
        string output = Run("enter Meadows", "wait 3", "die");
        Assert.Contains("Tombstone at " + PortalPosition("Meadows"), output);
        Assert.Equal(PortalPosition("Meadows"), Player.transform.position);
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        Assert.Empty(Minimap.instance.Pins);
    }

    [Fact]
    public void EntryRightAfterSpawningIsIgnored()
    {
        Start(settle: false);
        Run("enter Meadows", "wait 2");
        Assert.Contains("Portal entry ignored while the character is loading", Log);
        Assert.NotEqual(Minimap.MapMode.Large, Minimap.instance.m_mode);
    }
}

public sealed class TripRuleTests : WorldTest
{
    private static ZDOID PortalId(string name) =>
        ZDOMan.instance.GetPortalList().First(zdo => zdo.GetString(ZDOVars.s_tag) == name).m_uid;

    [Fact]
    public void ParkingSlotTheServerCouldNotGiveSendsThePlayerBack()
    {
        using FakePeer server = FakePeer.Listen(47311);
        Start(connect: "127.0.0.1:47311", settle: false);
        server.Accept();
        server.OnDirect("MelrimexPortal2_Hello", _ =>
            server.SendDirect("MelrimexPortal2_HelloReply", FakePeer.Package(6, 1, true, 1f, 60f)));
        server.On("MelrimexPortal2_Snapshot", (sender, request) =>
        {
            long nonce = request.ReadLong();
            if (request.ReadZDOID() == ZDOID.None) return;
            server.SendRouted("MelrimexPortal2_SnapshotReply",
                FakePeer.Package(nonce, new Vector3(12000f, 1000f, 12000f + 16 * 512f), 0), target: sender);
        });
        server.Exchange(6f);
        Run("enter Meadows");
        server.Exchange(2f);
        Assert.Contains("Invalid transit position", Log);
        server.Exchange(3f);
        Assert.Equal(PortalPosition("Meadows"), Player.transform.position);
    }

    [Fact]
    public void ServerRefusesTheOriginAsDestination()
    {
        Start(serverPort: 47312, settle: false);
        using FakePeer client = FakePeer.Connect(47312);
        client.Exchange(0.5f);
        bool? authorized = null;
        client.On("MelrimexPortal2_ResolveReply", (_, reply) =>
        {
            reply.ReadLong();
            authorized = reply.ReadBool();
        });
        client.SendRouted("MelrimexPortal2_Snapshot", FakePeer.Package(7L, PortalId("Meadows")));
        client.SendRouted("MelrimexPortal2_Resolve", FakePeer.Package(7L, PortalId("Meadows")));
        client.Exchange(0.5f);
        Assert.False(authorized);
    }
}
