/*
 * Tests worn fishing gear. The full fisherman's set gives an effect that keeps the Wet status off
 * in rain until one piece is removed. The regalia crown is shown as a separate worn model with the
 * helmet's own renderers off, and a fit changed with vdw_debug wear is written to worn_fit.txt and
 * read back after a simulated restart.
 */
using System.IO;
using System.Linq;
using DeepWatersHost;
using HarmonyLib;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class GearTests(GameFixture fixture)
{
    [Fact]
    public void TheWholeFishermansSetKeepsTheRainOffAndOnePieceLessDoesNot()
    {
        var game = fixture.Fresh();
        string[] set = { "VDW_FisherHat", "VDW_FisherCoat", "VDW_FisherShirt", "VDW_FisherOveralls" };
        foreach (string piece in set) game.Run("spawn " + piece);
        game.Run("wait 1");
        // Every piece is equipped, so the set effect should show on screen.
        foreach (string piece in set) game.Run("equip " + piece);
        try
        {
            Assert.Contains("Effects: Fisherman's Oilskins", game.Run("screen"));
            game.Run("weather Rain");
            game.Run("wait 2");
            Assert.DoesNotContain("Wet", game.Run("screen"));
            // Using the equipped hat takes it off, leaving the set one piece short: the effect
            // ends and the rain wets the player.
            game.Run("useitem VDW_FisherHat");
            game.Run("wait 1");
            string now = game.Run("screen");
            Assert.DoesNotContain("Oilskins", now);
            Assert.Contains("Wet", now);
        }
        finally
        {
            // Restores the world weather and dries the player for later tests.
            game.Run("resetenv");
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet);
        }
    }

    [Fact]
    public void ATunedCrownIsSavedToWornFitAndReadBackOnTheNextStart()
    {
        var game = fixture.Fresh();
        game.Run("vdw_give buff_regalia_njord");
        game.Run("equip VDW_Buff_regalia_njord");
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("VDW_Worn_buff_regalia_njord"));
        var helmet = Player.m_localPlayer.GetComponent<VisEquipment>().m_helmetItemInstance;
        Assert.NotEmpty(helmet.GetComponentsInChildren<Renderer>(true));
        // The helmet model exists, but all of its renderers are off, so only the worn copy shows.
        Assert.DoesNotContain(helmet.GetComponentsInChildren<Renderer>(true), r => r.enabled);
        try
        {
            // The reply gives the crown's x and its new y.
            Assert.Contains("Regalia crown: x 0.005 y 0.123", game.Run("vdw_debug wear crown y 0.123"));
            string file = Path.Combine(game.GameFolder, "BepInEx", "config", "ValheimDeepWaters", "worn_fit.txt");
            // The file's first line begins with the crown's x and y.
            Assert.StartsWith("crown 0.005 0.123 ", File.ReadAllLines(file).First());
            // A restart: the crown back to its built-in fit, the file not read yet.
            var relics = Traverse.Create(typeof(RelicVisuals));
            relics.Field("Regalia").Field("Fit").SetValue(new Vector4(0.005f, 0.15f, 0.07f, 1f));
            relics.Field("_fitsLoaded").SetValue(false);
            Assert.Contains("y 0.123", game.Run("vdw_debug wear crown"));
        }
        finally { game.Run("vdw_debug wear crown y 0.15"); }
    }
}
