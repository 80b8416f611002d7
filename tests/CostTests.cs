using System;
using System.Linq;
using Xunit;

public sealed class CostTests : WorldTest
{
    private static string Recipe(string prefab) => string.Join(", ",
        ObjectDB.instance.GetAllBuildPieces(true).First(piece => piece.name == prefab).m_resources
            .Select(r => r.m_resItem.name + " x" + r.m_amount));

    private void Multiplier(string value)
    {
        SetSetting("PortalCostMultiplier", value);
        Wait(1.5f);
    }

    [Fact]
    public void PortalIsRefundedWhatWasPaidWhenBuilt()
    {
        Start();
        Multiplier("1.5");
        Assert.Equal("Wood x30, Resin x11, Stone x5", Recipe("portal_wood"));
        Run("build portal_wood P1 100 100");
        Multiplier("3");
        Assert.Equal("Wood x60, Resin x21, Stone x9", Recipe("portal_wood"));
        Assert.Equal("Stone x90, Crystal x15", Recipe("portal_stone"));
        string dropped = Run("destroy P1");
        Assert.Contains("dropped Wood x30", dropped);
        Assert.Contains("dropped Resin x11", dropped);
        Assert.Contains("dropped Stone x5", dropped);
        Assert.Contains("dropped Wood x20", Run("destroy Meadows"));
    }

    [Fact]
    public void AmountsRoundUpWithAFloorOfOneAndMultiplierOneRestoresTheBase()
    {
        Start();
        Multiplier("0.1");
        Assert.Equal("Wood x2, Resin x1, Stone x1", Recipe("portal_wood"));
        Multiplier("1");
        Assert.Equal("Wood x20, Resin x7, Stone x3", Recipe("portal_wood"));
    }

    [Fact]
    public void UnreadableOrExcessiveStoredAmountsFallBackToTheBaseRecipe()
    {
        Start();
        ZPackage excessive = new();
        excessive.Write(1);
        excessive.Write("Wood");
        excessive.Write(100001);
        foreach (string stored in new[] { "not base64!", Convert.ToBase64String(excessive.GetArray()) })
        {
            Run("build portal_wood P1 100 100");
            Piece piece = ZNetScene.instance.FindInstance(ZDOMan.instance.GetPortalList()
                .First(zdo => zdo.GetString(ZDOVars.s_tag) == "P1").m_uid)!.GetComponent<Piece>();
            piece.GetComponent<ZNetView>().GetZDO()!.Set("Portais.PaidResources.v1", stored);
            string output = Run("destroy P1");
            Assert.Contains("Invalid stored portal materials; using base recipe", output);
            Assert.Contains("dropped Wood x20", output);
        }
    }
}
