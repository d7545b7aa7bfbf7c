using System.Linq;
using DeepWatersHost;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class RodHolderTests(GameFixture fixture)
{
    private static Player Me => Player.m_localPlayer;

    // A fresh bag, no holder or rack left standing from another test, and building for free.
    private GameSession Fresh()
    {
        var game = fixture.Fresh();
        // Cast to Component lets holders and racks be destroyed in one loop.
        foreach (var c in Object.FindObjectsOfType<RodHolder>().Cast<Component>().Concat(Object.FindObjectsOfType<RodRack>())) Object.Destroy(c.gameObject);
        // nocost toggles, so it runs only when building still costs.
        if (!Me.m_noPlacementCost) game.Run("nocost");
        return game;
    }

    // Casts with a quick bite coming and sets the rod in the holder as soon as the float is down.
    private static string CastAndPark(GameSession game)
    {
        game.Run("vdw_debug catch perch");
        string seen = game.Run("hold Attack") + game.Run("wait 1") + game.Run("release Attack");
        // The holder takes the rod only once the float is down: up to 40 tries, a tenth of a
        // second apart.
        for (int i = 0; i < 40 && !seen.Contains("Its line stays out"); i++) seen += game.Run("wait 0.1") + game.Run("use VDW_RodHolder");
        return seen;
    }

    [Fact]
    public void AParkedLineBitesAndItsFishIsLandedFromTheHand()
    {
        var game = Fresh();
        game.Run("build VDW_RodHolder");
        Assert.Contains("Take a rod in hand to set it in the holder.", game.Run("use VDW_RodHolder"));
        FishingTests.RodReady(game);
        string seen = "";
        // The strike in hand is a chance, as in the game: reel in after a miss and park a new cast.
        for (int cast = 0; cast < 6 && !seen.Contains("Caught "); cast++)
        {
            Assert.Contains("Its line stays out", CastAndPark(game));
            // A parked rod leaves the hand.
            Assert.False(ContentRegistry.IsRod(Me.GetCurrentWeapon()));
            string hover = "";
            // Up to 6 s for the holder's hover to show the bite.
            for (int i = 0; i < 60 && !hover.Contains("a bite!"); i++) hover = game.Run("wait 0.1") + game.Run("hover VDW_RodHolder");
            Assert.Contains("a bite!", hover);
            seen = game.Run("use VDW_RodHolder");
            Assert.Contains("You grab the rod", seen);
            seen += FishingTests.StrikeAndReel(game);
        }
        Assert.Contains("Caught Perch!", seen);
        // The grabbed rod is no longer in the holder.
        Assert.DoesNotContain("Copper Rod", game.Run("hover VDW_RodHolder"));
    }

    [Fact]
    public void AParkedLineIsSavedInTheHolderAndComesBackFromIt()
    {
        var game = Fresh();
        game.Run("build VDW_RodHolder");
        FishingTests.RodReady(game);
        // An odd durability marks the rod, to see that it comes back through the park and the
        // restore.
        Me.GetCurrentWeapon().m_durability = 42f;
        Assert.Contains("Its line stays out", CastAndPark(game));
        var holder = Object.FindObjectsOfType<RodHolder>().Single();
        // A little over a second passes before the holder's record is read back.
        game.Run("wait 1.1");
        var saved = FishingController.Load(holder.Zdo.GetByteArray("vdw_sess"), Me, RodHolders.LoadRod(holder.Zdo, 0), holder.Tip);
        Assert.NotNull(saved);
        // The record keeps that the cast was paid for, and with which hook.
        Assert.True(saved.Prepaid);
        Assert.Equal("VDW_Hook_small", saved.PaidHook);

        // The world is left and come back to: the live line is gone, the holder's record brings it back.
        ParkedLines.Shutdown();
        game.Run("wait 0.2");
        Assert.Matches("line out|a bite!", game.Run("hover VDW_RodHolder"));
        Assert.Matches("You take up the rod|You grab the rod", game.Run("use VDW_RodHolder"));
        Assert.Equal(saved.Spot, FishingController.HandSession.Spot);
        // The durability of 42 shows the rod came back from the holder's record.
        Assert.Equal(42f, Me.GetCurrentWeapon().m_durability);

        // A record nothing can be read from: the line is gone, the rod stays in the holder.
        Assert.Contains("Its line stays out", game.Run("use VDW_RodHolder"));
        ParkedLines.Shutdown();
        // Four bytes the loader can't read stand in for the record.
        holder.Zdo.Set("vdw_sess", new byte[] { 3, 0, 0, 0 });
        game.Run("wait 0.2");
        Assert.DoesNotContain("line out", game.Run("hover VDW_RodHolder"));
        game.Run("use VDW_RodHolder");
        Assert.True(ContentRegistry.IsRod(Me.GetCurrentWeapon()));
        // A record that can't be read brings no line to hand, only the rod.
        Assert.Null(FishingController.HandSession);
    }

    [Fact]
    public void TheRackKeepsARodAndGivesItBack()
    {
        var game = Fresh();
        game.Run("build VDW_RodRack");
        Assert.Contains("The rack is empty.", game.Run("use VDW_RodRack"));
        // A rod with its line out belongs in a holder, not on the rack.
        FishingTests.RodReady(game);
        foreach (var line in new[] { "hold Attack", "wait 1", "release Attack", "wait 2" }) game.Run(line);
        Assert.Contains("Reel in first", game.Run("use VDW_RodRack"));
        // The line is reeled in so the rod can go on the rack.
        string reeled = game.Run("hold Block");
        for (int i = 0; i < 60 && !reeled.Contains("reel in your line"); i++) reeled += game.Run("wait 0.5");
        game.Run("release Block");

        Me.GetCurrentWeapon().m_durability = 17f;
        game.Run("use VDW_RodRack");
        Assert.False(ContentRegistry.IsRod(Me.GetCurrentWeapon()));
        // The rack holds ten rods.
        Assert.Contains("(1/10)", game.Run("hover VDW_RodRack"));
        game.Run("use VDW_RodRack");
        Assert.True(ContentRegistry.IsRod(Me.GetCurrentWeapon()));
        // The rod comes back from the rack with its durability of 17.
        Assert.Equal(17f, Me.GetCurrentWeapon().m_durability);
        Assert.Contains("(0/10)", game.Run("hover VDW_RodRack"));
    }
}
