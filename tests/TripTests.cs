/*
 * Follows a trip through a portal as the player sees it. Entering parks the player at a slot with
 * the large map open and the other portals pinned. Clicking a pin lands the player in front of the
 * chosen portal. Escape, timeout, death, blocking game rules, and entries right after an arrival
 * or a spawn stop or refuse the trip. TripRuleTests plays the server from a FakePeer to check the
 * client's rules for slots, authorizations and timeouts. With the plugin as server, it checks the
 * server's rules on departure, destination and completion. Each request carries a nonce that its
 * reply repeats, and requests on one connection are answered in order.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public sealed class TripTests : WorldTest
{
    [Fact]
    public void TripFromOnePortalToAPinnedOneLandsInFrontOfIt()
    {
        Start();
        // Three seconds after entering, the large map is open for the choice.
        Run("enter Meadows", "wait 3");
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        // While choosing, the player waits at the parking slot.
        Assert.Equal(new Vector3(12000f, 1000f, 12000f), Player.transform.position);
        // There are three pins: every portal except the origin Meadows, with the unnamed one shown
        // under its placeholder name.
        Assert.Equal(3, Minimap.instance.Pins.Count);
        Assert.Contains(Minimap.instance.Pins, pin => pin.m_name == "Unnamed portal");
        // The logout point stays at the origin portal while the player is parked, not at the slot.
        Assert.Equal(PortalPosition("Meadows"), Game.instance.GetPlayerProfile().GetLogoutPoint());
        ClickPin("Forest");
        Wait(5f);
        // Arrival is one unit in front of Forest and one unit up. Only x and z of the player's
        // position are compared, while the logout point must match exactly.
        Vector3 arrival = PortalPosition("Forest") + Vector3.forward + Vector3.up;
        Assert.Equal(new Vector2(arrival.x, arrival.z), new Vector2(Player.transform.position.x, Player.transform.position.z));
        Assert.Equal(arrival, Game.instance.GetPlayerProfile().GetLogoutPoint());
        // A completed trip counts once in PortalsUsed.
        Assert.Equal(1f, Game.instance.GetPlayerProfile().GetStat(PlayerStatType.PortalsUsed));
    }

    [Fact]
    public void ParkedPlayerStaysAtTheSlotAndLogsOutAtTheOrigin()
    {
        Start();
        // The extra wait keeps the player parked after the map opens, with no choice made.
        Run("enter Meadows", "wait 3", "wait 2");
        Assert.Equal(new Vector3(12000f, 1000f, 12000f), Player.transform.position);
        Run("logout");
        // Logging out while parked records the origin, not the slot.
        Assert.Equal(PortalPosition("Meadows"), Game.instance.GetPlayerProfile().GetLogoutPoint());
    }

    [Fact]
    public void EscapeCancelsTheTripBackToTheOrigin()
    {
        Start();
        string output = Run("enter Meadows", "wait 3", "key Escape", "wait 5");
        // Cancelling returns the player to the Meadows portal itself and counts no use.
        Assert.Contains("Travel cancelled", output);
        Assert.Equal(PortalPosition("Meadows"), Player.transform.position);
        Assert.Equal(0f, Game.instance.GetPlayerProfile().GetStat(PlayerStatType.PortalsUsed));
    }

    [Fact]
    public void ChoiceTimesOutAfterSelectionTimeout()
    {
        Start();
        // The 1.5 s wait lets the 2 s limit apply before entry. The two 3 s waits then pass the
        // limit after the map has opened.
        SetSetting("SelectionTimeout", "2");
        Wait(1.5f);
        string output = Run("enter Meadows", "wait 3", "wait 3");
        Assert.Contains("Time to choose ran out", output);
        // Within 3 s of the timeout the player is back on the origin portal.
        Wait(3f);
        Assert.Equal(PortalPosition("Meadows"), Player.transform.position);
    }

    [Fact]
    public void PreTripChecksBlockWithTheGamesMessages()
    {
        Start();
        // Each blocked entry shows the game's own message key and opens no map.
        Assert.Contains("$msg_blocked", Run("globalkey NoPortals", "enter Meadows", "wait 2"));
        Assert.NotEqual(Minimap.MapMode.Large, Minimap.instance.m_mode);
        // NoBossPortals blocks the trip while a boss is present, and still blocks after the boss
        // is gone while the activeBosses key is set.
        Run("globalkey NoPortals off", "globalkey NoBossPortals", "boss on");
        Assert.Contains("$msg_blockedbyboss", Run("enter Meadows", "wait 2"));
        Run("boss off", "globalkey activeBosses 1");
        Assert.Contains("$msg_blockedbyboss", Run("enter Meadows", "wait 2"));
        // Carrying Copper blocks entry at Meadows with the no-teleport message.
        Run("globalkey activeBosses off", "carry Copper");
        Assert.Contains("$msg_noteleport", Run("enter Meadows", "wait 2"));
        // Harbor still opens the choice with the Copper carried. That trip is then cancelled and
        // the Copper dropped.
        Run("enter Harbor", "wait 3");
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Run("key Escape", "wait 5", "drop Copper");
        // With Patch_TeleportWorld_Teleport.Allowed false, the entry opens no map and the player
        // stays on Harbor.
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
        // Dying while parked puts the tombstone and the player at the origin portal, shrinks the
        // map and removes every portal pin.
        Assert.Contains("Tombstone at " + PortalPosition("Meadows"), output);
        Assert.Equal(PortalPosition("Meadows"), Player.transform.position);
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        Assert.Empty(Minimap.instance.Pins);
    }

    [Fact]
    public void EntryWithinTwoSecondsOfAnArrivalIsIgnored()
    {
        Start();
        Run("enter Meadows", "wait 3");
        ClickPin("Forest");
        // Steps single frames, at most 150, until the arrival is logged, so the 1.5 s that follows
        // is measured from the arrival.
        for (int frame = 0; frame < 150 && !Log.Contains("Travel finished"); frame++) Wait(0f);
        // Entering Forest 1.5 s after arriving falls inside the 2 s window, so no entry starts.
        // 1:2 is the id the log gives Forest.
        Run("wait 1.5", "enter Forest", "wait 1");
        Assert.DoesNotContain("Entry animation started at origin 1:2", Log);
        // This entry comes a further 1 s later, past the window, and opens the map.
        Run("enter Forest", "wait 3");
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
    }

    [Fact]
    public void EntryRightAfterSpawningIsIgnored()
    {
        // Without settling, the entry falls just after the spawn, while the character is still
        // loading.
        Start(settle: false);
        Run("enter Meadows", "wait 2");
        Assert.Contains("Portal entry ignored while the character is loading", Log);
        Assert.NotEqual(Minimap.MapMode.Large, Minimap.instance.m_mode);
    }
}

public sealed class TripRuleTests : WorldTest
{
    /// <summary>
    /// Switches for ServeClient: a false flag leaves that request unanswered, so the client's
    /// timeout can run.
    /// </summary>
    private bool _answerDeparture = true;
    private bool _answerAuthorization = true;
    private bool _answerVerification = true;
    /// <summary>
    /// When set, the authorization names this portal, whatever destination the client asked for.
    /// </summary>
    private ZDOID? _authorizeInstead;
    /// <summary>
    /// The slot sent in every snapshot reply. Its default matches where the trip tests find the
    /// player parked.
    /// </summary>
    private Vector3 _slot = new(12000f, 1000f, 12000f);

    private static ZDOID PortalId(string name) =>
        ZDOMan.instance.GetPortalList().First(zdo => zdo.GetString(ZDOVars.s_tag) == name).m_uid;

    /// <summary>
    /// The server that the client under test connects to: it enables the network, lists the
    /// world's portals with _slot, and answers the departure check, the authorization (for the
    /// destination asked for, or _authorizeInstead) and the final check while the matching flag is
    /// set. The player has spawned more than 5 s ago when it returns.
    /// </summary>
    private FakePeer ServeClient()
    {
        FakePeer server = FakePeer.Listen();
        Start(connect: "127.0.0.1:" + server.Port, settle: false);
        server.Accept();
        server.OnDirect("MelrimexPortal2_Hello", _ =>
            server.SendDirect("MelrimexPortal2_HelloReply", FakePeer.Package(6, 1, true, 1f, 60f)));
        server.On("MelrimexPortal2_Snapshot", (sender, request) =>
        {
            // The reply holds the request's nonce and the slot, then the portal count, then each
            // portal's id, position, rotation and tag.
            ZPackage reply = FakePeer.Package(request.ReadLong(), _slot);
            List<ZDO> portals = ZDOMan.instance.GetPortalList();
            reply.Write(portals.Count);
            foreach (ZDO portal in portals)
            {
                reply.Write(portal.m_uid);
                reply.Write(portal.GetPosition());
                reply.Write(portal.GetRotation());
                reply.Write(portal.GetString(ZDOVars.s_tag));
            }
            server.SendRouted("MelrimexPortal2_SnapshotReply", reply, target: sender);
        });
        server.On("MelrimexPortal2_Depart", (sender, request) =>
        {
            if (_answerDeparture) server.SendRouted("MelrimexPortal2_DepartReply", FakePeer.Package(request.ReadLong()), target: sender);
        });
        server.On("MelrimexPortal2_Resolve", (sender, request) =>
        {
            if (!_answerAuthorization) return;
            long nonce = request.ReadLong();
            ZDO destination = ZDOMan.instance.GetZDO(_authorizeInstead ?? request.ReadZDOID())!;
            // The authorization reply holds the nonce, the approval, then the destination's id,
            // position and rotation.
            ZPackage reply = FakePeer.Package(nonce, true, destination.m_uid, destination.GetPosition());
            reply.Write(destination.GetRotation());
            server.SendRouted("MelrimexPortal2_ResolveReply", reply, target: sender);
        });
        server.On("MelrimexPortal2_Verify", (sender, request) =>
        {
            // The final check replies with the nonce, the approval and a 0 field.
            if (_answerVerification) server.SendRouted("MelrimexPortal2_VerifyReply", FakePeer.Package(request.ReadLong(), true, 0), target: sender);
        });
        server.Exchange(6f);
        return server;
    }

    [Fact]
    public void ParkingSlotTheServerCouldNotGiveSendsThePlayerBack()
    {
        // This slot lies 16 × 512 = 8192 units further along z than the default one, and the
        // client refuses it.
        _slot = new Vector3(12000f, 1000f, 12000f + 16 * 512f);
        using FakePeer server = ServeClient();
        Run("enter Meadows");
        server.Exchange(2f);
        Assert.Contains("Invalid transit position", Log);
        server.Exchange(3f);
        Assert.Equal(PortalPosition("Meadows"), Player.transform.position);
    }

    [Fact]
    public void ClientTakesNoAuthorizationForAnotherDestination()
    {
        // The server approves Harbor while the client asked for Forest.
        _authorizeInstead = PortalId("Harbor");
        using FakePeer server = ServeClient();
        Run("enter Meadows");
        server.Exchange(3f);
        ClickPin("Forest");
        server.Exchange(1f);
        // The client rejects the mismatched reply and later stands on the origin portal again.
        Assert.Contains("Invalid destination reply", Log);
        server.Exchange(3f);
        Assert.Equal(PortalPosition("Meadows"), Player.transform.position);
    }

    /// <summary>
    /// An entry has 15 s to leave the origin; authorization and the final check 10 s each.
    /// </summary>
    [Fact]
    public void ClientReturnsWhenTheEntryOrAServerAnswerTakesTooLong()
    {
        // First case: the departure goes unanswered, so the 15 s entry limit runs out.
        _answerDeparture = false;
        using FakePeer server = ServeClient();

        void ChooseForest()
        {
            Run("enter Meadows");
            server.Exchange(3f);
            ClickPin("Forest");
        }

        void BackAtTheOrigin()
        {
            server.Exchange(3f);
            Assert.Equal(PortalPosition("Meadows"), Player.transform.position);
        }

        Run("enter Meadows");
        // At 14.5 s the limit has not yet passed; 1 s later it has.
        server.Exchange(14.5f);
        Assert.DoesNotContain("Origin was not released safely", Log);
        server.Exchange(1f);
        Assert.Contains("Origin was not released safely; returning", Log);
        BackAtTheOrigin();

        _answerDeparture = true;
        _answerAuthorization = false;
        ChooseForest();
        // Authorization has 10 s from the pin click: there is no message at 9.5 s, and the return
        // message appears by 10.5 s.
        server.Exchange(9.5f);
        Assert.DoesNotContain("Server did not confirm the destination", Log);
        server.Exchange(1f);
        Assert.Contains("Server did not confirm the destination; returning", Log);
        BackAtTheOrigin();

        _answerAuthorization = true;
        _answerVerification = false;
        ChooseForest();
        // Authorization now arrives but the final check does not. The 12 s wait covers its 10 s
        // limit, which ends with the same return message, now seen a second time.
        server.Exchange(12f);
        Assert.Contains("Server authorized destination 1:2", Log);
        Assert.Equal(2, Count(Log, "Server did not confirm the destination; returning"));
        BackAtTheOrigin();
    }

    [Fact]
    public void ServerRefusesTheOriginAsDestination()
    {
        int port = FreePort();
        Start(serverPort: port, settle: false);
        using FakePeer client = FakePeer.Connect(port);
        client.Exchange(0.5f);
        bool? authorized = null;
        client.On("MelrimexPortal2_ResolveReply", (_, reply) =>
        {
            reply.ReadLong();
            authorized = reply.ReadBool();
        });
        client.SendRouted("MelrimexPortal2_Snapshot", FakePeer.Package(7L, PortalId("Meadows")));
        // The snapshot with nonce 7 makes Meadows the origin of this trip, so a resolve to Meadows
        // itself is refused.
        client.SendRouted("MelrimexPortal2_Resolve", FakePeer.Package(7L, PortalId("Meadows")));
        client.Until(() => authorized != null);
        // The bool after the nonce is the server's approval.
        Assert.False(authorized);
    }

    /// <summary>
    /// Requests on one connection are answered in order, so a refusal shows as a missing reply
    /// once a later request has been answered. The first origin stands beside the parking grid, so
    /// its active area holds the slot.
    /// </summary>
    [Fact]
    public void ServerRefusesDepartureNearTheOriginOrAwayFromTheSlotAMovedDestinationAndAForeignCompletion()
    {
        int port = FreePort();
        Start(serverPort: port, settle: false);
        using FakePeer client = FakePeer.Connect(port);
        client.Exchange(0.5f);
        Vector3? slot = null;
        List<long> departures = new();
        List<(long Nonce, bool Valid)> authorizations = new();
        List<(long Nonce, bool Valid)> verifications = new();
        client.On("MelrimexPortal2_SnapshotReply", (_, reply) =>
        {
            reply.ReadLong();
            slot = reply.ReadVector3();
        });
        client.On("MelrimexPortal2_DepartReply", (_, reply) => departures.Add(reply.ReadLong()));
        client.On("MelrimexPortal2_ResolveReply", (_, reply) => authorizations.Add((reply.ReadLong(), reply.ReadBool())));
        client.On("MelrimexPortal2_VerifyReply", (_, reply) => verifications.Add((reply.ReadLong(), reply.ReadBool())));
        // A new origin portal placed at ground level under the default slot's x and z, so its area
        // holds the slot.
        ZDO besideGrid = ZDOMan.instance.CreateNewZDO(new Vector3(12000f, 0f, 12000f), "portal_wood".GetStableHashCode());
        client.SendRouted("MelrimexPortal2_Snapshot", FakePeer.Package(1L, besideGrid.m_uid));
        client.Until(() => slot != null);
        // RefPos reports the client's position directly. Trip 1 is refused even exactly at the
        // slot, because its origin lies close by.
        client.SendDirect("RefPos", slot!.Value);
        client.SendRouted("MelrimexPortal2_Depart", FakePeer.Package(1L));
        client.SendRouted("MelrimexPortal2_Snapshot", FakePeer.Package(2L, PortalId("Meadows")));
        // For trip 2 from Meadows, 65 units off the slot is refused and 64 units is accepted. Only
        // one departure reply, for nonce 2, arrives.
        client.SendDirect("RefPos", slot.Value + new Vector3(0f, 0f, 65f));
        client.SendRouted("MelrimexPortal2_Depart", FakePeer.Package(2L));
        client.SendDirect("RefPos", slot.Value + new Vector3(0f, 0f, 64f));
        client.SendRouted("MelrimexPortal2_Depart", FakePeer.Package(2L));
        client.Until(() => departures.Count > 0);
        Assert.Equal(new[] { 2L }, departures);

        client.SendRouted("MelrimexPortal2_Resolve", FakePeer.Package(2L, PortalId("Forest")));
        client.Until(() => authorizations.Count > 0);
        ZDO forest = ZDOMan.instance.GetZDO(PortalId("Forest"))!;
        // Moving Forest one unit after it was authorized makes the final check fail.
        forest.SetPosition(forest.GetPosition() + Vector3.forward);
        client.SendRouted("MelrimexPortal2_Verify", FakePeer.Package(2L, PortalId("Forest")));
        client.Until(() => verifications.Count > 0);
        Assert.Equal((2L, true), authorizations[0]);
        Assert.Equal((2L, false), verifications[0]);

        client.SendRouted("MelrimexPortal2_Snapshot", FakePeer.Package(3L, PortalId("Meadows")));
        // A completion for nonce 4, which no snapshot opened, must not end trip 3: its resolve to
        // Harbor is still approved.
        client.SendRouted("MelrimexPortal2_Complete", FakePeer.Package(4L));
        client.SendRouted("MelrimexPortal2_Resolve", FakePeer.Package(3L, PortalId("Harbor")));
        client.Until(() => authorizations.Count > 1);
        Assert.Equal((3L, true), authorizations[1]);
    }
}
