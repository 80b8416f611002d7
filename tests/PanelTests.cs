/*
 * Drives the portal list panel, found as the GattBox2 object, that is shown while choosing a
 * destination. Clicking a row travels there, and dragging rows reorders them and saves the order
 * per world. Dragging the title or the corner moves or resizes the panel. The slider and the
 * button change opacity and coordinates, and the wheel and clicks over the panel stay with it.
 * Rows reads each Portal row as its shown name followed by its coordinates text. Choose starts a
 * world and enters Meadows so that the panel opens. Settings are checked in the config file that
 * the panel writes.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public sealed class PanelTests : WorldTest
{
    /// <summary>
    /// The order file lies beside the config. Each line is a world name followed by a portal's two
    /// coordinates, separated by "|".
    /// </summary>
    private static string OrderFile => Path.Combine(Folder, "BepInEx", "config", VellaTra.PortalNetworkPlugin.Guid + ".order.txt");

    private static RectTransform Panel => (RectTransform)GameObject.All.First(go => go.name == "GattBox2").transform;

    private static Vector2 Center(string path) => ((RectTransform)Panel.Find(path)).ScreenRect().center;

    /// <summary>
    /// The coords child may be missing. Concatenating the resulting null leaves only the name,
    /// which is how a row looks with coordinates hidden.
    /// </summary>
    private static string[] Rows() => Panel.Find("Box/View/Content").Cast<Transform>().Where(row => row.name == "Portal")
        .Select(row => row.Find("name").GetComponent<TMP_Text>().text + row.Find("coords")?.GetComponent<TMP_Text>().text).ToArray();

    private void Choose(string world = "world")
    {
        Start(world: world);
        Run("enter Meadows", "wait 3");
    }

    [Fact]
    public void ClickingARowTakesTheTripThere()
    {
        Choose();
        // The origin Meadows is not listed. Rows run in name order, each with its coordinates
        // after the wrapped name.
        Assert.Equal(new[] { "<noparse>Forest</noparse>(-300, 150)", "<noparse>Harbor</noparse>(0, -400)",
            "<noparse>Unnamed portal</noparse>(450, 350)" }, Rows());
        Assert.Equal("Portals", Panel.Find("Header").GetComponentsInChildren<TMP_Text>()[0].text);
        // Row 1 is Harbor, and the centre of its screen rectangle is what gets clicked.
        Vector2 harbor = ((RectTransform)Panel.Find("Box/View/Content").GetChild(1)).ScreenRect().center;
        GameHost.Click(harbor.x, harbor.y);
        Wait(5f);
        // The expected landing is one unit from Harbor along forward turned 180° about the
        // vertical axis. Height is left out of the comparison.
        Vector3 arrival = PortalPosition("Harbor") + Quaternion.Euler(0f, 180f, 0f) * Vector3.forward;
        Assert.Equal(new Vector2(arrival.x, arrival.z), new Vector2(Player.transform.position.x, Player.transform.position.z));
    }

    /// <summary>
    /// A world of its own: the plugin keeps each world's order in memory, and the other tests
    /// expect their world's list in name order.
    /// </summary>
    [Fact]
    public void DraggingARowBelowAnotherSavesTheOrderAndKeepsOtherWorlds()
    {
        // A line for another world is written first. The save must keep it untouched and still
        // first.
        File.WriteAllText(OrderFile, "elsewhere|1|2\n");
        Choose("reordered");
        Vector2 forest = ((RectTransform)Panel.Find("Box/View/Content").GetChild(0)).ScreenRect().center;
        // Dropping Forest 75 px below its own row's centre moves it to last of the three rows.
        GameHost.Drag(forest.x, forest.y, forest.x, forest.y - 75f);
        Wait(0.2f);
        // This world's lines hold each row's coordinates in the new order.
        Assert.Equal(new[] { "elsewhere|1|2", "reordered|0|-400", "reordered|450|350", "reordered|-300|150" },
            File.ReadAllLines(OrderFile));
        Assert.StartsWith("<noparse>Harbor", Rows()[0]);
        Assert.StartsWith("<noparse>Forest", Rows()[2]);
        // The file is removed so that no other test reads this order.
        File.Delete(OrderFile);
    }

    [Fact]
    public void NameHoldingTheClosingTagShowsWithoutClosingTheMarkup()
    {
        Start();
        Run("rename Forest A</noparse><b>B", "enter Meadows", "wait 3");
        // The closing tag is taken out of the shown name, so the noparse wrapper stays whole,
        // while the pin keeps the raw name.
        Assert.Equal("<noparse>A<b>B</noparse>(-300, 150)", Rows()[0]);
        Assert.Contains(Minimap.instance.Pins, pin => pin.m_name == "A</noparse><b>B");
    }

    /// <summary>
    /// The map opens 1 s after the entry, so the first drag runs past the 3 s limit; the last one
    /// takes the panel over the left edge.
    /// </summary>
    [Fact]
    public void DraggingTitleAndCornerSavesPlacementAndSizeWithoutUsingUpTheTime()
    {
        Start();
        // The 1.5 s wait lets the 3 s limit apply before entering. The map opens 1 s after entry,
        // so the 3.5 s wait leaves about 0.5 s of choosing time.
        SetSetting("SelectionTimeout", "3");
        Wait(1.5f);
        Run("enter Meadows", "wait 3.5");
        Vector2 title = Center("Header");
        GameHost.Drag(title.x, title.y, title.x + 100f, title.y - 700f);
        // The saved position follows the drag: after a 100 px move to the right, x is stored as
        // 116.
        Assert.Contains("PortalListBox = {\"x\":116,\"y\":", File.ReadAllText(ConfigFile));
        Assert.Contains("\"z\":1}", File.ReadAllText(ConfigFile));
        Vector2 corner = Center("Resize");
        GameHost.Drag(corner.x, corner.y, corner.x + 50f, corner.y + 50f);
        // The corner drag of 50 px each way is saved as the new size.
        Assert.Contains("PortalListBoxSize = {\"x\":380,\"y\":264}", File.ReadAllText(ConfigFile));
        title = Center("Header");
        GameHost.Drag(title.x, title.y, title.x - 200f, title.y);
        // A drag of 200 px to the left stops at the screen edge. x is saved as 0 and the panel's
        // left edge sits at 0, while the header keeps its height.
        Assert.Contains("PortalListBox = {\"x\":0,\"y\":", File.ReadAllText(ConfigFile));
        Assert.Equal(new Vector2(0f, title.y), new Vector2(Panel.ScreenRect().x, Center("Header").y));
        Wait(0.2f);
        // The map is still open 0.2 s after the drags, so they used none of the time. The
        // remaining time then runs out within 1 s.
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Assert.Contains("Time to choose ran out", Run("wait 1"));
    }

    [Fact]
    public void SliderSetsOpacityInStepsAndCoordinatesButtonHidesCoordinates()
    {
        Choose();
        Rect slider = ((RectTransform)Panel.Find("Opacity")).ScreenRect();
        // A click at 60 % of the slider's width is stored as 0.65, one of the slider's steps.
        GameHost.Click(slider.x + slider.width * 0.6f, slider.center.y);
        Assert.Contains("PortalListOpacity = 0.65", File.ReadAllText(ConfigFile));
        // The panel's alpha is 0.95 times the opacity: 0.95 × 0.65 = 0.6175, checked to four
        // places.
        Assert.Equal(0.95f * 0.65f, Panel.GetComponent<Image>().color.a, 4);
        Vector2 coordinates = Center("Coordinates");
        GameHost.Click(coordinates.x, coordinates.y);
        Wait(0.1f);
        Assert.Contains("ShowCoordinates = false", File.ReadAllText(ConfigFile));
        // With coordinates off, a row is only the wrapped name.
        Assert.Equal("<noparse>Forest</noparse>", Rows()[0]);
    }

    /// <summary>
    /// The title lies over Forest's pin, which a click there must not pick.
    /// </summary>
    [Fact]
    public void WheelOverTheListScrollsItAndElsewhereZoomsTheMapAndAClickOnTheListPicksNoPin()
    {
        Start();
        // This size and position put the header over Forest's pin, which the assertion below
        // confirms.
        SetSetting("PortalListBoxSize", "{\"x\":330,\"y\":168}");
        SetSetting("PortalListBox", "{\"x\":400,\"y\":365,\"z\":0}");
        Wait(1.5f);
        Run("enter Meadows", "wait 3");
        Assert.True(((RectTransform)Panel.Find("Header")).ScreenRect().Contains(Minimap.instance.WorldToScreenPoint(PortalPosition("Forest"))));
        // The click falls on the header, so no trip starts and the map stays large.
        ClickPin("Forest");
        Wait(1f);
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Vector2 list = Center("Box/View");
        GameHost.Scroll(list.x, list.y, -1f);
        // Scrolling down over the list moves its content up and leaves the map zoom at 1.
        Assert.True(((RectTransform)Panel.Find("Box/View/Content")).anchoredPosition.y > 0f);
        Assert.Equal(1f, Minimap.instance.LargeZoom);
        // Scrolling away from the panel changes the map's zoom instead, taking it below 1.
        GameHost.Scroll(1000f, 500f, 1f);
        Assert.True(Minimap.instance.LargeZoom < 1f);
    }
}
