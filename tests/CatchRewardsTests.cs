/*
 * Tests what a catch earns, driving the game through console commands on a cleared player and
 * reading back the replies, the bag and dropped items. Mastery tiers come from per-species
 * thresholds set with vdw_debug master, and reaching Gold unlocks building that species' plaque.
 * An angler rank adds a recipe to the craft list. Golden and albino trout keep their own stacks.
 * The fifth logged species pays a one-time milestone, dropped at the player's feet when the bag is
 * full.
 */
using System.Linq;
using DeepWatersHost;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

// What a catch earns: mastery and the Gold plaque, ranks and their recipes, rare forms, milestones.
[Collection("game")]
public sealed class CatchRewardsTests(GameFixture fixture)
{
    /// <summary>
    /// Shorthand for the local player's inventory, read fresh on each use.
    /// </summary>
    private static Inventory Bag => Player.m_localPlayer.GetInventory();

    // A fresh angler: no catch log, rank, rewards or rare forms yet.
    private GameSession Angler()
    {
        GameSession game = fixture.Fresh();
        // Clearing the player's custom data also wipes what Fresh leaves in place, so mastery,
        // rank and milestones all start from zero.
        Player.m_localPlayer.m_customData.Clear();
        return game;
    }

    /// <summary>
    /// Spawns n of the item and then uses it, so the player takes it up before a later build needs
    /// it.
    /// </summary>
    private static void Pick(GameSession game, string item, int n)
    {
        game.Run($"spawn {item} {n}");
        game.Run("use " + item);
    }

    [Fact]
    public void MasteryTiersFollowTheCatchesAndGoldUnlocksThePlaque()
    {
        GameSession game = Angler();
        // Thresholds differ by species: pike is none at 9, Bronze at 10 and Silver at 25; odinfin
        // reaches Bronze at 1, Silver at 3 and Gold at 5; baitfish needs 50 for Bronze.
        foreach ((string fish, int n, string tier) in new[] { ("pike", 9, "none"), ("pike", 10, "Bronze"), ("pike", 25, "Silver"),
                     ("odinfin", 1, "Bronze"), ("odinfin", 3, "Silver"), ("odinfin", 5, "Gold"), ("baitfish", 50, "Bronze") })
            Assert.Contains($"{n} caught, mastery {tier}.", game.Run($"vdw_debug master {fish} {n}"));

        game.Run("spawn piece_workbench");
        Pick(game, "FineWood", 10); Pick(game, "Bronze", 2); Pick(game, "Resin", 5);
        // The materials are carried, so only the missing Gold tier can block the build here.
        Assert.Contains("Missing requirements", game.Run("build VDW_Plaque_pike"));
        // Pike reaches Gold at 50, and after that the same build goes through.
        Assert.Contains("Gold!", game.Run("vdw_debug master pike 50"));
        Assert.Contains("Built Pike Gold Plaque", game.Run("build VDW_Plaque_pike"));
    }

    [Fact]
    public void ARankLockedRecipeJoinsTheCraftListAtItsRank()
    {
        GameSession game = Angler();
        game.Run("spawn piece_workbench");
        // Two of each lure material are carried, so the rank is the only thing that can keep the
        // recipe off the list.
        foreach (string m in new[] { "HardAntler", "LeatherScraps", "Flint", "VDW_Mat_scales" }) Pick(game, m, 2);
        game.Run("wait 1.5");
        // Pressing Inventory opens the craft list, and the next press closes it again before the
        // rank changes.
        Assert.DoesNotContain("Antler Lure", game.Run("press Inventory"));
        game.Run("press Inventory");
        // Rank 50 is reported as Minnow-Karl, and the lure appears on the reopened list.
        Assert.Contains("Angler rank: Minnow-Karl!", game.Run("vdw_debug rank 50"));
        game.Run("wait 1.5");
        Assert.Contains("Antler Lure", game.Run("press Inventory"));
        game.Run("press Inventory");
    }

    [Fact]
    public void GoldenAndAlbinoFormsKeepApartFromPlainFish()
    {
        GameSession game = Angler();
        game.Run("vdw_debug rarefish trout golden");
        game.Run("vdw_debug rarefish trout albino");
        // Adds one plain trout after the golden and albino ones, so the bag holds one item of each
        // form in that order.
        Bag.AddItem("VDW_Fish_trout", 1, 2, RareFish.Normal, 0L, "");
        var fish = Bag.GetAllItems().ToList();
        Assert.Equal(new[] { RareFish.Golden, RareFish.Albino, RareFish.Normal }, fish.Select(i => i.m_variant));
        // A golden trout is not the same type as a plain one, while a plain trout does match its
        // own clone.
        Assert.False(fish[0].IsSameType(fish[2]));
        Assert.True(fish[2].IsSameType(fish[2].Clone()));

        // Were fish to stack, each form would still find only its own stack.
        var shared = fish[0].m_shared;
        // m_shared is the item's shared data, so raising the stack size here changes it for every
        // trout form at once.
        int max = shared.m_maxStackSize;
        shared.m_maxStackSize = 10;
        try
        {
            game.Run("vdw_debug rarefish trout golden");
            Bag.AddItem("VDW_Fish_trout", 1, 2, RareFish.Normal, 0L, "");
            // A second golden joins the golden stack (2), the albino stays at 1 and a second plain
            // joins the plain stack (2).
            Assert.Equal(new[] { 2, 1, 2 }, Bag.GetAllItems().Select(i => i.m_stack));
        }
        finally { shared.m_maxStackSize = max; }
    }

    [Fact]
    public void TheFifthSpeciesEarnsItsMilestoneOnceAndAFullBagDropsIt()
    {
        GameSession game = Angler();
        // One catch each of four species, so the trout below is the fifth.
        foreach (string fish in new[] { "perch", "pike", "bass", "salmon" }) game.Run("vdw_debug master " + fish + " 1");
        // 5000 worms fill every bag slot, as the next line checks.
        game.Run("vdw_give worm 5000");
        Assert.False(Bag.HaveEmptySlot());
        Assert.Contains("Catch log: 5 species! You receive 3 Small Hooks.", game.Run("vdw_debug master trout 1"));
        // With no room, the 3 hooks must lie as exactly one drop within 2 units of the player.
        var dropped = Object.FindObjectsOfType<ItemDrop>().Single(d => d.name.StartsWith("VDW_Hook_small") && d.m_itemData.m_stack == 3
            && Vector3.Distance(d.transform.position, Player.m_localPlayer.transform.position) < 2f);
        Object.DestroyImmediate(dropped.gameObject);
        // With the bag emptied, a second award would land in it, so the empty bag proves herring,
        // the sixth species, paid nothing.
        Bag.RemoveAll();
        Assert.DoesNotContain("Catch log:", game.Run("vdw_debug master herring 1"));
        Assert.Empty(Bag.GetAllItems());
    }
}
