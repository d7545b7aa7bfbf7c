/*
 * Tests the fishing HUD and the catch log on screen. RodOut gives items and equips the rod, and
 * Dispose closes open screens, turns the HUD back on and runs the tackle cleanup after each test.
 * The tests read the panels with and without tackle, during a fight and when the HUD is off, page
 * through the log, and drag a part in move mode to check that its position is saved to the config
 * file.
 */
using System;
using System.IO;
using DeepWatersHost;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class HudTests(GameFixture fixture) : IDisposable
{
    public void Dispose()
    {
        // Runs after every test here, so a failed test still leaves the HUD on and no screen open.
        fixture.Game.Run("press Escape");
        fixture.Game.Run("setting Show Fishing HUD = true");
        TackleTests.Clean(fixture);
    }

    private GameSession RodOut(params string[] gives)
    {
        var game = TackleTests.Clean(fixture);
        foreach (string give in gives) game.Run("vdw_give " + give);
        game.Run("equip VDW_FishingRod");
        return game;
    }

    [Fact]
    public void TheHudShowsItsPanelsWhileTheRodIsOutAndNoneWhenTurnedOff()
    {
        var game = RodOut("rod");
        string screen = game.Run("screen");
        // With only the rod given, the panels show no bait and no hook.
        foreach (string part in new[] { "No bait", "No hook", "Float · 1 m", "REEL", "DRAG", "Hold to charge, release to cast" })
            Assert.Contains(part, screen);
        game.Run("setting Show Fishing HUD = false");
        Assert.DoesNotContain("DRAG", game.Run("screen"));
    }

    [Fact]
    public void TheHudFollowsAFightInProgress()
    {
        // look captures the screen as the fight starts, so the fight panels can be read.
        string screen = FishingTests.CatchOne(TackleTests.Clean(fixture), "perch", look: true);
        foreach (string part in new[] { "Worm", "Small Hook", "TENSION", "ROD", "Hold RMB", "Reel" })
            Assert.Contains(part, screen);
        Assert.Matches(@"LINE OUT\s+\d+ / \d+ m", screen);
        Assert.True(screen.Contains("Reel it in") || screen.Contains("The fish is running!"), screen);
    }

    [Fact]
    public void TheCatchLogShowsALoggedFishAndTurnsItsPages()
    {
        var game = RodOut("rod");
        game.Run("vdw_debug resetlog");
        game.Run("vdw_debug master trout 10");
        string log = game.Run("press J") + game.Run("screen");
        Assert.Contains("Catch Log", log);
        // One species logged out of 46 spread over 3 pages, and the > button moves to page 2.
        Assert.Contains("1 of 46 species logged", log);
        Assert.Contains("Page 1 of 3", log);
        Assert.Contains("Page 2 of 3", game.Run("click >") + game.Run("screen"));
        game.Run("click Meadows");
        string meadows = game.Run("screen");
        Assert.Contains("Trout", meadows);
        Assert.Contains("10 / 25 to Silver", meadows);
        Assert.Contains("1 / 5", meadows);
        game.Run("press Escape");
        Assert.DoesNotContain("Catch Log", game.Run("screen"));
    }

    [Fact]
    public void MoveModeSavesADraggedPartToTheConfigFile()
    {
        var game = RodOut("rod");
        try
        {
            // LeftAlt+U enters move mode.
            Assert.Contains("Moving the fishing HUD", game.Run("press LeftAlt+U") + game.Run("screen"));
            // The drag holds the game's buttons: the rod, with no hook on, doesn't try to cast.
            Assert.DoesNotContain("Put a hook", game.Run("mousedrag Bait, tension and line -85 170") + game.Run("wait 1"));
            game.Run("press Escape");
            // The dragged part is stored as -100,200 after a drag of -85,170, so the value saved
            // is the part's position and not the drag offset.
            Assert.Equal("-100,200", VdwConfig.HudPosColumn.Value);
            Assert.Contains("HUD Position: Bait and Line = -100,200", File.ReadAllText(VdwConfig.HudPosColumn.ConfigFile.ConfigFilePath));
            Assert.DoesNotContain("Moving the fishing HUD", game.Run("screen"));
        }
        finally { VdwConfig.HudPosColumn.Value = ""; }
    }
}
