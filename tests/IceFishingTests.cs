/*
 * Drives a game session through text commands (go, spawn, equip, hold and release Attack, wait)
 * and checks the text it returns and the objects left in the world. The features covered are ice
 * drilling, landing a fish through a hole, a hand line cast while another rod stays parked in a
 * holder, the ice shelter's bite bonus, and refusals where there is no ice or no hole. Every test
 * starts from OnTheIce, which clears old holes so any hole found later is one the test drilled.
 * Holders and shelters built by a test are destroyed in finally blocks, so later tests in the
 * shared "game" collection do not find them.
 */
using System.Linq;
using DeepWatersHost;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class IceFishingTests(GameFixture fixture)
{
    // On the frozen lake with no hole about, the auger in the bag.
    private GameSession OnTheIce()
    {
        var game = fixture.Fresh();
        // The holes are copied to a list first, so the loop does not walk a collection that
        // destroying them may change.
        foreach (var hole in IceHole.All.ToList()) Object.DestroyImmediate(hole.gameObject);
        game.Run("go ice");
        game.Run("spawn VDW_IceAuger");
        game.Run("use VDW_IceAuger");
        game.Run("equip VDW_IceAuger");
        return game;
    }

    /// <summary>
    /// Holds Attack for five game seconds and then releases it, and joins the output of all three
    /// commands so the drill message is caught whenever it appears.
    /// </summary>
    private static string Drill(GameSession game) => game.Run("hold Attack") + game.Run("wait 5") + game.Run("release Attack");

    [Fact]
    public void AHoleIsDrilledAndAFishLandsThroughIt()
    {
        var game = OnTheIce();
        Assert.Contains("You drill through the ice. 4 m of water under it.", Drill(game));
        // A 1 m radius around the player finds only a hole drilled at the player's feet.
        Assert.NotNull(IceHole.Near(Player.m_localPlayer.transform.position, 1f));
        Assert.Contains("Freezes over in 20 min", game.Run("hover VDW_IceHole"));

        // The frostwood rod is readied and a burbot is landed with a three-second hold, and the
        // whole output is kept for the checks below.
        string seen = FishingTests.Land(FishingTests.RodReady(game, "rod_frostwood", "VDW_Rod_frostwood"), "burbot", hold: 3f);
        Assert.Contains("Down the hole", seen);
        Assert.Contains("Caught Burbot", seen);
        // "use" picks the landed fish up, as it picked up the spawned auger, so the fish can then
        // be found in the bag by its drop prefab.
        game.Run("use VDW_Fish_burbot");
        Assert.Contains(Player.m_localPlayer.GetInventory().GetAllItems(), i => i.m_dropPrefab?.name == "VDW_Fish_burbot");
    }

    [Fact]
    public void AHandLineGoesDownTheHoleWhileAnotherLineIsParked()
    {
        var game = OnTheIce();
        // Turns on free building, so the rod holder can be built without materials.
        game.Run("nocost");
        Drill(game);
        FishingTests.RodReady(game, "rod_frostwood", "VDW_Rod_frostwood");
        // A one-second charge casts the rod, and the next "use" parks that line in the holder.
        game.Run("hold Attack"); game.Run("wait 1"); game.Run("release Attack");
        game.Run("build VDW_RodHolder");
        Assert.Contains("Its line stays out", game.Run("use VDW_RodHolder"));
        try
        {
            // A second rod is given because the first one stays in the holder.
            game.Run("vdw_give rod_frostwood");
            game.Run("equip VDW_Rod_frostwood");
            game.Run("hold Attack"); game.Run("wait 1"); game.Run("release Attack");
            // A three-second charge sends the hand line down the drilled hole, and it must reach
            // the bottom there.
            Assert.Contains("Your line touches bottom", game.Run("hold Attack") + game.Run("wait 3") + game.Run("release Attack"));
        }
        finally { foreach (var holder in RodHolder.All.ToList()) Object.DestroyImmediate(holder.gameObject); }
    }

    [Fact]
    public void TheShelterSpeedsTheBiteInsideOnlyAndOnlyThroughTheIce()
    {
        var game = OnTheIce();
        game.Run("nocost");
        var player = Player.m_localPlayer;
        // Sets the static ice flag for exactly one PlaceBite call and clears it in finally, so no
        // later call sees the ice context by mistake.
        float Bite(bool ice)
        {
            FishingController.IceContext = ice;
            try { return FishingBuffs.PlaceBite(player, false, 4f, Heightmap.Biome.Mountain); }
            finally { FishingController.IceContext = false; }
        }
        // Baselines taken before any shelter exists: one through the ice and one in open water.
        float bare = Bite(true), open = Bite(false);
        game.Run("build VDW_IceShelter");
        var shelter = IceShelter.Instances.Single(s => s.KindName == "VDW_IceShelter");
        try
        {
            // Inside the shelter the bite through the ice rises by 0.15, checked to three
            // decimals. For example, a bare value of 0.40 must become 0.55.
            Assert.Equal(bare + 0.15f, Bite(true), 3);
            // The shelter gives nothing when the player is not fishing through the ice.
            Assert.Equal(open, Bite(false), 3);
            // Stepping 4 m back takes the player out of the shelter, and the short wait lets the
            // game see the move.
            player.transform.position -= player.transform.forward * 4f;
            game.Run("wait 0.1");
            Assert.Equal(bare, Bite(true), 3);
        }
        finally { Object.DestroyImmediate(shelter.gameObject); game.Run("nocost"); }
    }

    [Fact]
    public void DrillingAndIceRodsNeedIceAndAHole()
    {
        var game = OnTheIce();
        game.Run("vdw_give rod_frostwood");
        game.Run("equip VDW_Rod_frostwood");
        // An ice rod is refused when it is cast without a hole.
        Assert.Contains("An ice rod fishes down a hole in the ice", game.Run("hold Attack") + game.Run("wait 1") + game.Run("release Attack"));
        FishingTests.RodReady(game);
        // The extra wait gives the line time to land before the refusal message is looked for.
        Assert.Contains("There is no water deep enough to fish there.", game.Run("hold Attack") + game.Run("wait 1") + game.Run("release Attack") + game.Run("wait 1"));
        game.Run("go shore");
        game.Run("equip VDW_IceAuger");
        // On the shore the auger finds no ice, and no hole may be created.
        Assert.Contains("There's no ice here to drill.", Drill(game));
        Assert.Empty(IceHole.All);
    }
}
