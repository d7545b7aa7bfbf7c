/*
 * These tests check the tackle box and the cooler. They drive one shared game through text
 * commands, each test starting from fixture.Fresh(). A tackle box refuses anything but tackle,
 * weighs itself plus its contents, and keeps its contents when it is set down and picked back up.
 * A cooler refuses anything but the catch and keeps fish fresh past their usual ten minutes. A
 * fish taken out of the cooler is fresh again, but only for ten minutes after that.
 */
using System.Linq;
using DeepWatersHost;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class BoxesAndCoolersTests(GameFixture fixture)
{
    // Time passes on the game's clock (what freshness reads), then a few seconds of frames for the cooler's tick.
    private static void Later(GameSession game, double seconds)
    {
        ZNet.instance.m_netTime += seconds;
        game.Run("wait 6");
    }

    [Fact]
    public void ABoxTakesOnlyTackleAndKeepsItThroughSetDownAndPickUp()
    {
        var game = fixture.Fresh();
        game.Run("vdw_give tacklebox_t1");
        game.Run("vdw_give hook_small 3");
        game.Run("vdw_give trout");
        game.Run("equip VDW_TackleChest_t1");
        Assert.Contains("[Tackle Box] (empty)", game.Run("press K"));
        Assert.Contains("Only tackle goes in a tackle box.", game.Run("move VDW_Fish_trout"));
        game.Run("move VDW_Hook_small");
        Assert.Null(Carried.Item("VDW_Hook_small"));
        var box = Carried.Item("VDW_TackleChest_t1");
        // The box's weight must equal its own base weight plus the total weight of what it holds,
        // so the three hooks now count through the box.
        Assert.Equal(box.m_shared.m_weight + TackleBoxes.Contents(box)!.GetTotalWeight(), box.GetWeight());

        Assert.Contains("You set the Tackle Box down.", game.Run("press LeftShift+K"));
        Assert.Null(Carried.Item("VDW_TackleChest_t1"));
        Assert.Contains("You pick up the Tackle Box.", game.Run("use VDW_TackleChestPlaced_t1 alt"));
        var back = TackleBoxes.Contents(Carried.Item("VDW_TackleChest_t1"))!;
        // The stacks are summed, so the check passes however the three hooks end up split across
        // slots.
        Assert.Equal(3, back.GetAllItems().Where(i => i.m_dropPrefab.name == "VDW_Hook_small").Sum(i => i.m_stack));
        // The trout was refused by the box, so it stayed in the player's own inventory.
        Assert.NotNull(Carried.Item("VDW_Fish_trout"));
    }

    [Fact]
    public void ACoolerKeepsItsFishFreshAndTheFishStaysFreshAfter()
    {
        var game = fixture.Fresh();
        game.Run("vdw_give cooler_c1");
        game.Run("vdw_give trout");
        game.Run("vdw_give hook_small");
        Assert.Contains("You set the Wooden Cooler down.", game.Run("useitem VDW_Cooler_c1"));
        game.Run("use VDW_CoolerPlaced_c1");
        Assert.Contains("Only your catch goes in a cooler.", game.Run("move VDW_Hook_small"));
        game.Run("move VDW_Fish_trout");
        // 660 s is 11 minutes, one minute past the time a fish stays fresh on its own.
        Later(game, 660); // past the Wooden Cooler's ten minutes
        Assert.Contains("Fresh", game.Run("tooltip VDW_Fish_trout"));
        game.Run("take VDW_Fish_trout");
        var fish = Carried.Item("VDW_Fish_trout");
        Assert.True(Coolers.IsFresh(fish));
        // 620 s after being taken out is past the fish's own ten minutes, so freshness has to
        // lapse.
        Later(game, 620); // out of the cooler, it keeps only its ten minutes
        Assert.False(Coolers.IsFresh(fish));
        Assert.DoesNotContain("Fresh", game.Run("tooltip VDW_Fish_trout"));
        // An alt use of the placed cooler picks it up, the same way as for the tackle box.
        game.Run("use VDW_CoolerPlaced_c1 alt");
    }
}
