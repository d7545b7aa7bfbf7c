/*
 * Tests the tackle pouch and the rod controls. Items are seated by right-clicking them with the
 * inventory open, bait and hooks are cycled with B and H, and loadouts are saved with Shift and a
 * click and applied with a plain click. Other tests cover tackle that goes to the tombstone and
 * comes back, a setting that turns reel recipes and slots off, the rig named by the seated set,
 * and the wheel steps for drag and reel speed. Clean resets the fixture, hides the inventory and
 * empties the pouch. xUnit calls Dispose after each test, so every test also ends clean. The
 * RetrieveTracker is driven directly with simulated time.
 */
using System;
using System.Linq;
using DeepWatersHost;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class TackleTests(GameFixture fixture) : IDisposable
{
    private static Player Me => Player.m_localPlayer;

    // A test starts (and ends) with an empty pouch and the inventory screen shut.
    internal static GameSession Clean(GameFixture fixture)
    {
        var game = fixture.Fresh();
        InventoryGui.instance.Hide();
        Tackle.Get(Me).RemoveAll();
        return game;
    }

    public void Dispose() => Clean(fixture);

    private static GameSession Give(GameFixture fixture, params string[] gives)
    {
        var game = Clean(fixture);
        foreach (string give in gives) game.Run("vdw_give " + give);
        return game;
    }

    /// <summary>
    /// Returns the localized name of the item in a pouch slot, or an empty string when the slot is
    /// empty.
    /// </summary>
    private static string Name(int slot) => Localization.instance.Localize(Tackle.ItemIn(Me, slot)?.m_shared.m_name ?? "");

    [Fact]
    public void TackleRightClickedIntoThePouchCyclesWithBAndH()
    {
        var game = Give(fixture, "rod", "worm 5", "grub 5", "hook_small 5", "hook_medium 5");
        // Tab opens the inventory, so right-clicks seat items in the pouch.
        game.Run("press Tab");
        foreach (string item in new[] { "VDW_FishingRod", "VDW_Bait_worm", "VDW_Hook_small" }) game.Run("rightclick " + item);
        string screen = game.Run("screen");
        Assert.Contains("<b>Worm</b>", screen);
        Assert.Contains("<b>Small Hook</b>", screen);
        Assert.Contains("Copper Rod", Name(Tackle.RodSlot));
        // Seating the rod also equips it.
        Assert.True(Me.GetCurrentWeapon() == Tackle.RodIn(Me));
        game.Run("press Tab");
        Assert.Contains("Bait: Grub x5", game.Run("press B"));
        Assert.Contains("Hook or lure: Medium Hook x5", game.Run("press H"));
        Assert.Contains("Medium Hook  ·  0.5–10 kg", game.Run("screen"));
        // After the bait cycles to grub, a worm is still found in the inventory.
        Assert.Contains(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "VDW_Bait_worm");
    }

    [Fact]
    public void LoadoutsSaveAndApplyAndAPieceIsRefusedByTheWrongSlot()
    {
        var game = Give(fixture, "rod", "worm 5", "grub 5", "hook_small 5", "hook_medium 5");
        game.Run("press Tab");
        foreach (string item in new[] { "VDW_FishingRod", "VDW_Bait_worm", "VDW_Hook_small" }) game.Run("rightclick " + item);
        game.Run("hold LeftShift");
        // A click with Shift held saves the current pouch as loadout 1.
        Assert.Contains("Tackle saved as loadout 1.", game.Run("click 1"));
        game.Run("release LeftShift");
        // Dragging a grub onto pouch slot 3 is refused with the weight-only message, and the
        // weight slot stays empty.
        Assert.Contains("Only a weight (sinker) goes in that slot.", game.Run("dragitem VDW_Bait_grub VDW_Tackle 3"));
        Assert.Null(Tackle.ItemIn(Me, Tackle.WeightSlot));
        game.Run("rightclick VDW_Bait_grub");
        game.Run("rightclick VDW_Hook_medium");
        Assert.Equal("Grub", Name(Tackle.BaitSlot));
        // A plain click puts back the worm and the small hook saved earlier.
        Assert.Contains("Loadout 1 on.", game.Run("click 1"));
        Assert.Equal("Worm", Name(Tackle.BaitSlot));
        Assert.Equal("Small Hook", Name(Tackle.HookSlot));
        // Right-clicking a seated piece takes it back out.
        game.Run("rightclick VDW_Hook_small");
        Assert.Null(Tackle.ItemIn(Me, Tackle.HookSlot));
    }

    [Fact]
    public void TackleGoesToTheGraveAndComesBackSeatedWhenLooted()
    {
        var game = Give(fixture, "rod", "worm 5", "tackle_leader_gut 2");
        game.Run("press Tab");
        foreach (string item in new[] { "VDW_FishingRod", "VDW_Bait_worm", "VDW_Tackle_leader_gut" }) game.Run("rightclick " + item);
        game.Run("press Tab");
        // Dying clears the pouch, and the rod is no longer seated.
        game.Run("die");
        Assert.Null(Tackle.RodIn(Me));
        game.Run("use Player_tombstone");
        // Taking everything from the tombstone seats the bait and the leader again and re-equips
        // the rod.
        game.Run("click Take all");
        game.Run("press Tab");
        Assert.Equal("Worm", Name(Tackle.BaitSlot));
        Assert.Equal("Gut Leader", Name(Tackle.LeaderSlot));
        Assert.True(Me.GetCurrentWeapon() == Tackle.RodIn(Me) && Tackle.RodIn(Me) != null);
    }

    [Fact]
    public void TurningReelsLinesAndFloatsOffTurnsTheirRecipesAndSlotsOff()
    {
        var game = Clean(fixture);
        var reel = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == "VDW_Tackle_reel_bronze");
        try
        {
            // With the setting off, the reel recipe is disabled and SlotFor returns -1, meaning no
            // pouch slot. The finally block turns the setting back on even if a check fails.
            game.Run("setting Reels, Lines and Floats = false");
            Assert.False(reel.m_enabled);
            Assert.Equal(-1, Tackle.SlotFor(reel.m_item.m_itemData));
        }
        finally { game.Run("setting Reels, Lines and Floats = true"); }
        Assert.True(reel.m_enabled);
        Assert.Equal(Tackle.ReelSlot, Tackle.SlotFor(reel.m_item.m_itemData));
    }

    [Theory]
    [InlineData("Carolina rig", "tackle_weight_egg_sinker", "tackle_leader_gut")]
    [InlineData("Bottom rig", "tackle_weight_egg_sinker")]
    [InlineData("Bottom rig", "tackle_weight_split_shot", "tackle_leader_gut")]
    [InlineData("Float and leader", "tackle_leader_gut")]
    [InlineData("Float", "worm 2")]
    [InlineData("Texas rig", "lure_leather_grub", "tackle_weight_bullet")]
    [InlineData("", "lure_bronze_spoon", "tackle_weight_bullet")]
    public void TheSeatedSetGivesTheRig(string rig, params string[] gives)
    {
        var game = Give(fixture, gives);
        game.Run("press Tab");
        foreach (var item in Me.GetInventory().GetAllItems().ToList()) game.Run("rightclick " + item.m_dropPrefab.name);
        // RigSummary separates its parts with " · ", and only the first part, the rig name, is
        // compared. For example, a bronze spoon with a bullet weight gives an empty name.
        Assert.Equal(rig, FishingController.RigSummary(Me).Split(" · ")[0]);
    }

    [Fact]
    public void TheWheelStepsTheDragAndAltWheelTheReelSpeedWithoutZoomingTheCamera()
    {
        var game = Give(fixture, "rod");
        game.Run("equip VDW_FishingRod");
        float drag = FishingController.DragLevel, reel = FishingController.ReelSpeedLevel, zoom = GameCamera.instance.m_distance;
        // The step points toward the middle of the range, so the level cannot be stuck at an end.
        // For example, a drag of 0.3 scrolls up and must become 0.38, because each notch moves it
        // by 0.08.
        float step = drag < 0.5f ? 1 : -1;
        Assert.Contains("Drag: ", game.Run("scroll " + step));
        Assert.Equal(drag + step * 0.08f, FishingController.DragLevel, 3);
        // With Alt held, the wheel changes reel speed instead of drag.
        game.Run("hold LeftAlt");
        Assert.Contains("Reel speed: ", game.Run("scroll " + (reel < 0.5f ? 1 : -1)));
        game.Run("release LeftAlt");
        Assert.NotEqual(reel, FishingController.ReelSpeedLevel);
        // Neither scroll may change the camera distance.
        Assert.Equal(zoom, GameCamera.instance.m_distance);
    }

    [Fact]
    public void AWorkedLureNamesItsRetrieve()
    {
        var game = Give(fixture, "rod", "lure_bronze_spoon 3");
        game.Run("equip VDW_FishingRod");
        game.Run("press H");
        // A fish may strike before the lure is worked: cast again then, as a player would.
        string seen = "";
        for (int cast = 0; cast < 4 && !seen.Contains("Hop retrieve"); cast++)
        {
            // Any line left from the previous try is cleared before each cast.
            ValheimDeepWaters.FishingController.Shutdown();
            game.Run("hold Attack"); game.Run("wait 1"); game.Run("release Attack"); game.Run("wait 3");
            // The lure is worked only when the prompt appears. Otherwise a fish struck first and
            // the loop casts again.
            if (!game.Run("screen").Contains("Work the lure: reel, pause, twitch")) continue;
            // Two presses 0.3 s apart give the twitches that make a hop.
            game.Run("press Attack"); game.Run("wait 0.3"); game.Run("press Attack");
            seen = game.Run("screen");
        }
        Assert.Contains("Hop retrieve", seen);
    }

    [Fact]
    public void TheTrackerClassifiesReelAndTwitchSequences()
    {
        // Feeds a fresh tracker in 0.05 s ticks, with an optional twitch at the start of each
        // step, and classifies the result at the final time with 1.2 as the second argument. For
        // example, (true, 3f, false) is about 60 ticks of reeling.
        RetrieveStyle Play(float level, bool fast, params (bool reel, float secs, bool twitch)[] steps)
        {
            var t = new RetrieveTracker();
            float now = 0f;
            foreach (var (reel, secs, twitch) in steps)
            {
                if (twitch) t.Twitch(now);
                for (float s = 0; s < secs; s += 0.05f, now += 0.05f) t.Update(reel, fast, level, now, 0.05f);
            }
            return t.Style(now, 1.2f);
        }
        // Steady reeling at level 0.3 counts as a slow roll, at 0.6 as steady, and at 0.6 with the
        // fast flag as a burn.
        Assert.Equal(RetrieveStyle.SlowRoll, Play(0.3f, false, (true, 3f, false)));
        Assert.Equal(RetrieveStyle.Steady, Play(0.6f, false, (true, 3f, false)));
        Assert.Equal(RetrieveStyle.Burn, Play(0.6f, true, (true, 3f, false)));
        // Reeling broken by 0.6 s pauses counts as stop and go.
        Assert.Equal(RetrieveStyle.StopAndGo, Play(0.6f, false, (true, 1f, false), (false, 0.6f, false), (true, 0.6f, false), (false, 0.6f, false), (true, 0.3f, false)));
        // Twitches with no reeling count as a hop, while twitches during reeling count as a twitch
        // retrieve.
        Assert.Equal(RetrieveStyle.Hop, Play(0.6f, false, (false, 0.5f, true), (false, 0.5f, true)));
        Assert.Equal(RetrieveStyle.Twitch, Play(0.6f, false, (true, 2f, true), (true, 0.5f, true)));
        // One second of reeling followed by a two-second idle counts as no style.
        Assert.Equal(RetrieveStyle.None, Play(0.6f, false, (true, 1f, false), (false, 2f, false)));
        // A pause too long to be a stop-and-go pause is not one.
        Assert.Equal(RetrieveStyle.Steady, Play(0.6f, false, (true, 1f, false), (false, 2.5f, false), (true, 0.5f, false), (false, 2.5f, false), (true, 0.5f, false)));
    }
}
