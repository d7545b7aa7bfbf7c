/*
 * Tests trader deals. Haldor sells the mod's rods and buys a catch at its shown price, and each
 * trader has his own fish prices. Handing Hildir her lost box unlocks stock, and she sells fisher
 * gear dyed for each box. The Bog Witch sells baits and her feast recipes are registered, and
 * Hildir's bounty asks for a logged fish once a day. At returns the first active trader with the
 * given key. Any global key a test adds is removed again, so later tests do not inherit it.
 */
using System.Linq;
using DeepWatersHost;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class TraderTests(GameFixture fixture)
{
    private static Inventory Pack => Player.m_localPlayer.GetInventory();
    private static int Coins => Carried.Item("Coins")?.m_stack ?? 0;
    private static Trader At(string key) => Object.FindObjectsOfType<Trader>().First(t => t.gameObject.activeInHierarchy && TraderSales.KeyOf(t) == key);

    [Fact]
    public void HaldorSellsTheModsRodsAndBuysTheCatchAtThePriceShown()
    {
        var game = fixture.Fresh();
        // The key is set before the store opens and removed at the end of the test.
        game.Run("setkey defeated_bonemass");
        game.Run("vdw_give trout");
        game.Run("go haldor");
        Assert.Contains("Haldor's Rod = 1500", game.Run("use Haldor"));
        foreach (var key in new[] { "Haldor", "Hildir", "BogWitch" })
            Assert.DoesNotContain(At(key).m_items, i => i.m_prefab.name == "FishingRod" || i.m_prefab.name.StartsWith("FishingBait"));
        // The sale price shown and paid equals the fish's m_value.
        int price = Carried.Item("VDW_Fish_trout")!.m_shared.m_value;
        Assert.Contains(price + " coins", game.Run("screen"));
        Assert.Contains("Sold Trout for " + price + " coins", game.Run("click Sell"));
        Assert.Equal(price, Coins);
        ZoneSystem.instance.m_globalKeys.Remove("defeated_bonemass");
    }

    [Fact]
    public void EachTraderPaysHisOwnPriceForAFish()
    {
        fixture.Fresh();
        var trout = Pack.AddItem("VDW_Fish_trout", 1);
        int v = trout.m_shared.m_value;
        Assert.Equal(v, TraderSales.PriceEach("Haldor", trout));
        Assert.Equal(0, TraderSales.PriceEach("Hildir", trout));   // she wants trophies and legendaries only
        Assert.Equal(0, TraderSales.PriceEach("BogWitch", trout)); // not murky-water fish
        // At quality 4 Hildir pays 2.5 times the value. For example, a value of 20 gives 50.
        trout.m_quality = 4;
        Assert.Equal(Mathf.RoundToInt(v * 2.5f), TraderSales.PriceEach("Hildir", trout));
        // Fresh for 60 more seconds, the fish earns 1.25 times the value from Haldor, even with
        // quality 4 still set. For example, a value of 20 gives 25.
        trout.m_customData["vdw_fresh_until"] = (ZNet.instance.GetTimeSeconds() + 60).ToString(System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(Mathf.RoundToInt(v * 1.25f), TraderSales.PriceEach("Haldor", trout));

        // Any non-vanilla, non-legendary swamp fish gets 1.4 times its value from the Bog Witch.
        var swamp = ContentRegistry.Fish.Values.First(f => !f.IsVanilla && !f.Legendary && f.Biomes.Contains("Swamp"));
        var murky = Pack.AddItem("VDW_Fish_" + swamp.Id, 1);
        Assert.Equal(Mathf.RoundToInt(murky.m_shared.m_value * 1.4f), TraderSales.PriceEach("BogWitch", murky));
        // Roe and the golden hook have fixed prices at these traders, 8 and 400 coins.
        Assert.Equal(8, TraderSales.PriceEach("BogWitch", Pack.AddItem("VDW_Mat_roe", 1)));
        Assert.Equal(400, TraderSales.PriceEach("Hildir", Pack.AddItem("VDW_Hook_golden", 1)));
    }

    [Fact]
    public void HandingHildirHerLostBoxUnlocksItsStock()
    {
        var game = fixture.Fresh();
        // The key is removed so the box counts as not yet returned.
        ZoneSystem.instance.m_globalKeys.Remove("vdw_tacklebox_swamp");
        game.Run("go hildir");
        game.Run("spawn VDW_TackleBox_swamp");
        game.Run("use VDW_TackleBox_swamp");
        // Before the box is handed in, its stock must not be for sale.
        Assert.DoesNotContain("Charred Tackle Box = 1300", game.Run("use Hildir"));
        Assert.Contains("Give it back", game.Run("screen"));
        Assert.Contains("It's still warm!", game.Run("click Give it back"));
        Assert.Null(Carried.Item("VDW_TackleBox_swamp"));
        string store = game.Run("screen");
        Assert.Contains("Charred Tackle Box = 1300", store);
        Assert.Contains("Ash-Dyed Sou'wester = 250", store);
        // A second one of the same box is hers already: nothing more to unlock, and her bounty board stays.
        Pack.AddItem("VDW_TackleBox_swamp", 1);
        string again = game.Run("screen");
        Assert.Contains("Hildir's bounty", again);
        Assert.DoesNotContain("Give it back", again);
        // Empties the bag so the extra box does not reach later tests.
        Pack.RemoveAll();
    }

    [Fact]
    public void HildirStocksTheFisherGearDyedForEachBox()
    {
        fixture.Fresh();
        var hildir = At("Hildir");
        foreach (var id in new[] { "mistlands", "swamp", "mountain" })
            foreach (var gear in new[] { "VDW_FisherHat", "VDW_FisherCoat", "VDW_FisherShirt", "VDW_FisherOveralls" })
                Assert.Contains(hildir.m_items, i => i.m_prefab.name == gear + "_" + id && i.m_requiredGlobalKey == "vdw_tacklebox_" + id);
    }

    [Fact]
    public void TheBogWitchStocksHerBaitsAndHerFeastsAreMadeAndSetOut()
    {
        fixture.Fresh();
        var witch = At("BogWitch");
        // Stinkbait needs no key, while the chitin lure waits for defeated_queen.
        Assert.Contains(witch.m_items, i => i.m_prefab.name == "VDW_Bait_stinkbait" && i.m_requiredGlobalKey == "");
        Assert.Contains(witch.m_items, i => i.m_prefab.name == "VDW_Bait_lure_chitin" && i.m_requiredGlobalKey == "defeated_queen");
        var feasts = ObjectDB.instance.GetItemPrefab("Feaster").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        foreach (var id in new[] { "forest", "mountain", "ocean", "plains", "mistlands", "ashlands", "deepnorth" })
        {
            // Every feast material is made at the cauldron, and every feast appears among the
            // Feaster's build pieces.
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item?.name == "VDW_Feast_" + id + "_Material" && r.m_craftingStation?.name == "piece_cauldron");
            Assert.Contains(feasts, p => p.name == "VDW_Feast_" + id);
        }
    }

    [Fact]
    public void HildirsBountyAsksForALoggedFishOnceADay()
    {
        var game = fixture.Fresh();
        // A perch is logged first so the bounty board has a logged fish to ask for.
        CatchLog.Record(Player.m_localPlayer, "perch", 0.2f, out _, out _);
        game.Run("go hildir");
        game.Run("use Hildir");
        string board = game.Run("screen");
        Assert.Contains("Hildir's bounty - day", board);
        // The asked-for fish's name is read between the first <b> and the next </b>. b points just
        // past the opening tag.
        int b = board.IndexOf("<b>") + 3;
        var fish = ContentRegistry.Fish.Values.First(f => f.Name == board.Substring(b, board.IndexOf("</b>", b) - b));
        // A quality-4 fish of that kind is added, and a weight and the rain and night catch flags
        // are written into its custom data before the screen is read again.
        var caught = Pack.AddItem(ContentRegistry.DropFor(fish).gameObject.name, 1, 4, 0, 0L, "");
        foreach (var (k, val) in new[] { ("vdw_weight_kg", "9999"), ("vdw_caught_rain", "1"), ("vdw_caught_night", "1") }) caught.m_customData[k] = val;
        Assert.Contains(" will do.", game.Run("screen"));
        Assert.Contains("Bounty done", game.Run("click Hand it in"));
        Assert.True(Coins > 0);
        // Once the bounty is paid, the board says it is done for the day.
        Assert.Contains("Done for today.", game.Run("screen"));
    }
}
