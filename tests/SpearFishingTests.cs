/*
 * Tests spear fishing with leister items. Armed resets the fixture, then spawns, picks up and
 * equips a leister. Hunt repeats rounds of spawning a fish and attacking, each followed by a
 * one-second wait, until "Speared" shows up or the tries run out, because a single strike may
 * miss. The tests cover a stab, a throw, a fish too big for the spear, a fish out of reach, and
 * dry land.
 */
using System.Linq;
using DeepWatersHost;
using UnityEngine;
using Xunit;

namespace DeepWatersTests;

// Spear fishing: a leister stabbing or thrown at a fish in the water ahead.
[Collection("game")]
public sealed class SpearFishingTests(GameFixture fixture)
{
    private GameSession Armed(string leister)
    {
        var game = fixture.Fresh();
        game.Run("spawn " + leister);
        game.Run("use " + leister);
        game.Run("equip " + leister);
        return game;
    }

    // Spawns a fish ahead and attacks (stab or throw) until the spear takes it, as a player keeps trying.
    private static string Hunt(GameSession game, string leister, string fish, string key, int tries)
    {
        string seen = "";
        for (int i = 0; i < tries && !seen.Contains("Speared"); i++)
        {
            // If the leister is no longer carried, as after a throw, it is picked up and equipped
            // again before the next round.
            if (Carried.Item(leister) == null) { game.Run("use " + leister); game.Run("equip " + leister); }
            // Older fish of the same prefab are removed, so each round faces exactly one freshly
            // spawned fish.
            foreach (var f in Object.FindObjectsOfType<Fish>()) if (Utils.GetPrefabName(f.gameObject) == fish) Object.Destroy(f.gameObject);
            game.Run("spawn " + fish);
            seen += game.Run("press " + key) + game.Run("wait 1");
        }
        return seen;
    }

    [Fact]
    public void AStabTakesTheFishInReachIntoTheBag()
    {
        var game = Armed("VDW_Leister_frostcore");
        string seen = Hunt(game, "VDW_Leister_frostcore", "Fish1", "Attack", 6);
        Assert.Contains("Speared Perch!", seen);
        // The speared fish carries its weight in custom data as an invariant-culture number, and
        // that weight must be positive.
        Assert.True(float.Parse(Carried.Item("Fish1")!.m_customData["vdw_weight_kg"], System.Globalization.CultureInfo.InvariantCulture) > 0f);
    }

    [Fact]
    public void AThrownLeisterTakesTheFishWhereItLands()
    {
        var game = Armed("VDW_Leister_frostcore");
        // The view is tilted for the throw and set back to level afterwards.
        game.Run("look 40");
        string seen = Hunt(game, "VDW_Leister_frostcore", "Fish1", "SecondaryAttack", 8);
        game.Run("look 0");
        Assert.Contains("Speared Perch!", seen);
        Assert.NotNull(Carried.Item("Fish1"));
    }

    [Fact]
    public void NoFishIsTakenOnDryLandOutOfReachOrTooBigForTheSpear()
    {
        var game = Armed("VDW_Leister_flint");
        // A single stab at Fish3 is enough to get the flint leister's refusal.
        Assert.Contains("too big for the Flint Leister", Hunt(game, "VDW_Leister_flint", "Fish3", "Attack", 1));
        game.Run("spawn Fish1");
        // Every fish is moved 6 m to the side, out of the stab's reach.
        foreach (var f in Object.FindObjectsOfType<Fish>()) f.transform.position += Vector3.right * 6f;
        Assert.DoesNotContain("Speared", game.Run("press Attack") + game.Run("wait 1") + game.Run("press Attack"));
        // In the forest there is no water ahead, so no stab may take a fish.
        game.Run("go forest");
        Assert.DoesNotContain("Speared", Hunt(game, "VDW_Leister_flint", "Fish1", "Attack", 3));
        Assert.Null(Carried.Item("Fish1"));
    }
}
