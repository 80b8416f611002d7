/*
 * Checks PortalCostMultiplier. Build recipes scale with it, a built portal records what was
 * actually paid, and destroying it refunds exactly that. A stored record that cannot be read or is
 * too large falls back to the base recipe. Recipe formats a piece's requirements as "Item xN" in
 * recipe order, and Built finds a placed portal's Piece through its tag.
 */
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

    private static Piece Built(string name) => ZNetScene.instance.FindInstance(ZDOMan.instance.GetPortalList()
        .First(zdo => zdo.GetString(ZDOVars.s_tag) == name).m_uid)!.GetComponent<Piece>();

    /// <summary>
    /// The first multiplier is written while no world runs, and the world takes it up.
    /// </summary>
    [Fact]
    public void PortalIsRefundedWhatWasPaidWhenBuilt()
    {
        SetSetting("PortalCostMultiplier", "1.5");
        Start();
        Assert.Equal("Wood x30, Resin x11, Stone x5", Recipe("portal_wood"));
        Run("build portal_wood P1 100 100");
        Multiplier("3");
        Assert.Equal("Wood x60, Resin x21, Stone x9", Recipe("portal_wood"));
        Assert.Equal("Stone x90, Crystal x15", Recipe("portal_stone"));
        // With a base of 20 Wood, 1.5 gives 30 and 3 gives 60. P1 was paid for at 1.5, so it still
        // drops 30 after the change.
        string dropped = Run("destroy P1");
        Assert.Contains("dropped Wood x30", dropped);
        Assert.Contains("dropped Resin x11", dropped);
        Assert.Contains("dropped Stone x5", dropped);
        // Meadows was not built in this test, and it refunds the base 20 Wood, not the 60 of the
        // current recipe.
        Assert.Contains("dropped Wood x20", Run("destroy Meadows"));
    }

    /// <summary>
    /// A creator set again, as on a piece whose creator was cleared, records nothing new.
    /// </summary>
    [Fact]
    public void PaidCostIsRecordedOnceAndAsNothingUnderFreeBuild()
    {
        Start();
        Multiplier("1.5");
        Run("build portal_wood P1 100 100");
        Multiplier("3");
        Piece piece = Built("P1");
        // Clearing the creator and then setting it again must not record a new payment. The refund
        // stays the 30 paid at 1.5, not 60.
        piece.GetComponent<ZNetView>().GetZDO()!.Set("creator", 0L);
        piece.SetCreator(Player.GetPlayerID());
        Assert.Contains("dropped Wood x30", Run("destroy P1"));
        // Under NoBuildCost nothing is paid, so destroying P2 drops nothing. The last assertion
        // checks that P2 was really removed.
        string output = Run("globalkey NoBuildCost", "build portal_wood P2 100 100", "destroy P2");
        Assert.DoesNotContain("dropped", output);
        Assert.Null(ZDOMan.instance.GetPortalList().FirstOrDefault(zdo => zdo.GetString(ZDOVars.s_tag) == "P2"));
    }

    [Fact]
    public void UnreadableOrExcessiveStoredAmountsFallBackToTheBaseRecipe()
    {
        Start();
        // The record holds a count, then an item name and an amount. Here 100001 Wood is the
        // excessive case, tried beside a string that is not Base64.
        ZPackage excessive = new();
        excessive.Write(1);
        excessive.Write("Wood");
        excessive.Write(100001);
        foreach (string stored in new[] { "not base64!", Convert.ToBase64String(excessive.GetArray()) })
        {
            Run("build portal_wood P1 100 100");
            // Overwriting the record under its key makes the destroy that follows read this value.
            Built("P1").GetComponent<ZNetView>().GetZDO()!.Set("Portais.PaidResources.v1", stored);
            string output = Run("destroy P1");
            Assert.Contains("Invalid stored portal materials; using base recipe", output);
            Assert.Contains("dropped Wood x20", output);
        }
    }
}
