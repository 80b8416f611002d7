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
}
