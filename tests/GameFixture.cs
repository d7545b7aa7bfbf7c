// Starts the plug-in once per test run, as the host starts it, in a fresh game folder.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using DeepWatersHost;
using Xunit;

namespace DeepWatersTests;

public sealed class GameFixture
{
    public GameSession Game { get; }

    public GameFixture()
    {
        // A new folder for each run, so no settings or models carry over from an earlier run.
        string folder = Path.Combine(Path.GetTempPath(), "vdw-tests-" + Guid.NewGuid().ToString("N"));
        // An older install: its settings file has the old name, a changed setting and one this version dropped.
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        // Written before Start, so the plug-in finds it on its first load.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "trippy.valheimdeepwaters.cfg"),
            "[1 General]\nReel Sound Volume = 0.3\nOld Removed Setting = 7\n");
        // A model the player made for the rods: a cube, in the user's Models folder.
        string models = Path.Combine(folder, "BepInEx", "config", "ValheimDeepWaters", "Models");
        Directory.CreateDirectory(models);
        // Also before Start: the rod's mesh is checked later without any reload.
        File.WriteAllText(Path.Combine(models, "rod.obj"), ModelTests.Cube);
        Game = GameSession.Start(folder);
        // Turned on once for the run, for the console commands the tests use.
        Game.Run("devcommands");
    }

    // A test starts with no screen open, no line out, nothing built or dropped nearby, an empty bag and tackle, dry, in the world's own weather, on the Meadows shore.
    public GameSession Fresh()
    {
        var player = Player.m_localPlayer;
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        ValheimDeepWaters.FishingController.Shutdown();
        player.UnequipAllItems();
        player.GetInventory().RemoveAll();
        ValheimDeepWaters.Tackle.Get(player).RemoveAll();
        player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet);
        // nocost toggles, so every test starts with building at a cost.
        player.m_noPlacementCost = false;
        // What earlier tests built or left lying on this shore goes.
        Vector3 shore = StandInGame.Places["shore"];
        // The list is copied before destroying; only root objects are taken, not the children of
        // something built.
        foreach (var thing in Object.FindObjectsOfType<Piece>().Select(p => p.gameObject)
                     .Concat(Object.FindObjectsOfType<ItemDrop>().Select(d => d.gameObject)).ToList())
            if (thing.transform.parent == null && Vector3.Distance(thing.transform.position, shore) < 40f) ZNetScene.instance.Destroy(thing);
        Game.Run("resetenv");
        Game.Run("go shore");
        return Game;
    }
}

/// <summary>
/// Every class in the "game" collection shares the one fixture and never runs in parallel with
/// another.
/// </summary>
[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

// What the local player carries, by item prefab name.
public static class Carried
{
    /// <summary>
    /// Null when nothing of that prefab is carried; items with no drop prefab are skipped.
    /// </summary>
    public static ItemDrop.ItemData? Item(string prefab) =>
        Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

    /// <summary>
    /// The stacks are summed; 0 when nothing of that prefab is carried.
    /// </summary>
    public static int Count(string prefab) =>
        Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
}
