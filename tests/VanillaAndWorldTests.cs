/*
 * Integration tests that drive a game session with text commands, then check the log, the player's
 * position, the minimap and portal names. Each test calls Start first and waits after actions,
 * since the checked effects appear only after game time passes.
 */
using UnityEngine;
using Xunit;

public sealed class VanillaAndWorldTests : WorldTest
{
    [Fact]
    public void NetworkOffLetsTheGamePairPortalsByTag()
    {
        Start();
        Run("enter Meadows", "wait 3", "key Escape", "wait 4");
        SetSetting("Enabled", "false");
        Wait(1.5f);
        // The effect must read False first, so the later True line comes from pairing made with
        // the setting off.
        Assert.Contains("Portal effect 1:1 changed to False", Log);
        Run("rename Harbor Meadows", "enter Meadows", "wait 4");
        Assert.Contains("Portal effect 1:1 changed to True; target=True; connection=1:3", Log);
        // Only x and z are compared, within 0.01, so arrival height is ignored.
        Assert.True((new Vector2(0f, -401f) - new Vector2(Player.transform.position.x, Player.transform.position.z)).magnitude < 0.01f);
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
    }

    [Fact]
    public void MessagesFollowTheGamesLanguage()
    {
        Start(language: "Portuguese_Brazilian");
        string output = Run("enter Meadows", "wait 3", "key Escape");
        Assert.Contains("Escolha o portal de destino", output);
        Assert.Contains("Viagem cancelada", output);
    }

    [Fact]
    public void RenamedPortalIsMarkedForSavingAndShowsOnTheNextMap()
    {
        Start();
        ZDOMan.instance.GetPortalList();
        // Checked right after listing portals, so the later true value comes from the rename.
        Assert.False(ZDOMan.instance.PortalsDirty);
        Assert.Contains("Portal name marked for saving: 1:2", Run("rename Forest Woods"));
        Assert.True(ZDOMan.instance.PortalsDirty);
        Run("enter Meadows", "wait 3");
        Assert.Contains(Minimap.instance.Pins, pin => pin.m_name == "Woods");
    }

    [Fact]
    public void GroundRisingUnderTheArrivalLiftsThePlayer()
    {
        Start();
        Run("enter Meadows", "wait 3");
        ClickPin("Forest");
        Wait(1f);
        Vector3 arrival = PortalPosition("Forest") + Vector3.forward;
        // Raises ground by 2 at the arrival spot after the player lands.
        Run($"ground {arrival.x} {arrival.z} 2", "wait 0.5");
        Assert.Contains("Terrain finished loading after arrival; position corrected to (-300.00, 2.10, 151.00)", Log);
        Assert.True(Player.transform.position.y >= 2f);
    }
}
