/*
 * Checks plugin start-up: the load log reports success with no failure, and the config file holds
 * each of the nine settings at its default value.
 */
using System.IO;
using Xunit;

public sealed class LoadingTests : WorldTest
{
    [Fact]
    public void LoadingAppliesEveryPatchAndWritesTheNineSettings()
    {
        Assert.Contains("Loaded. Clients without the mod use vanilla portals.", LoadLog);
        Assert.DoesNotContain("failed", LoadLog);
        string config = File.ReadAllText(ConfigFile);
        // Each entry is matched as the exact "Key = value" text in the file.
        foreach (string setting in new[]
                 {
                     "Enabled = true", "SelectionTimeout = 60", "PortalCostMultiplier = 1", "PortalMarkersKey = P",
                     "ShowPortals = true", "PortalListBox = {\"x\":-1,\"y\":-1,\"z\":0}", "PortalListBoxSize = {\"x\":-1,\"y\":-1}",
                     "PortalListOpacity = 0.8", "ShowCoordinates = true"
                 })
            Assert.Contains(setting, config);
    }
}
