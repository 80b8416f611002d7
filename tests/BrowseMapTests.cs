/*
 * Checks the portal pins on the large map. Opening it with M pins every portal, and P hides and
 * shows them and saves ShowPortals to the config file. A rename reaches the pins after a delay,
 * and P is ignored while any chat, console, text input, menu or inventory is open.
 */
using System.IO;
using System.Linq;
using Xunit;

public sealed class BrowseMapTests : WorldTest
{
    /// <summary>
    /// Pin names are sorted, so the comparisons do not depend on the order in which the map adds
    /// pins.
    /// </summary>
    private static string[] Pins() => Minimap.instance.Pins.Select(pin => pin.m_name).OrderBy(name => name).ToArray();

    [Fact]
    public void LargeMapShowsEveryPortalAndPHidesAndShowsThem()
    {
        Start();
        Run("key M");
        Assert.Equal(new[] { "Forest", "Harbor", "Meadows", "Unnamed portal" }, Pins());
        Assert.Contains("Portals hidden", Run("key P"));
        Assert.Empty(Pins());
        Assert.Contains("ShowPortals = false", File.ReadAllText(ConfigFile));
        Assert.Contains("Portals shown", Run("key P"));
        Assert.Equal(4, Pins().Length);
        // The 5.5 s wait gives the renamed tag time to reach the pins. The second M then closes
        // the map, and every pin goes with it.
        Run("rename Forest Woods", "wait 5.5");
        Assert.Contains("Woods", Pins());
        Run("key M");
        Assert.Empty(Pins());
    }

    [Fact]
    public void PDoesNothingWhileChatConsoleTextInputMenuOrInventoryIsOpen()
    {
        Start();
        Run("key M");
        foreach (System.Action<bool> open in new System.Action<bool>[]
                 {
                     value => Chat.instance.Focus = value, value => Console.Visible = value, value => TextInput.Visible = value,
                     value => Menu.Active = value, value => InventoryGui.Visible = value
                 })
        {
            open(true);
            string output = Run("key P");
            open(false);
            Assert.DoesNotContain("Portals hidden", output);
            Assert.Equal(4, Pins().Length);
        }
    }
}
