// Starts the plug-in once per test run, as the host starts it, in a fresh game folder.
using System;
using System.IO;
using DeepWatersHost;
using Xunit;

namespace DeepWatersTests;

public sealed class GameFixture
{
    public GameSession Game { get; }

    public GameFixture()
    {
        string folder = Path.Combine(Path.GetTempPath(), "vdw-tests-" + Guid.NewGuid().ToString("N"));
        // An older install: its settings file has the old name, a changed setting and one this version dropped.
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "trippy.valheimdeepwaters.cfg"),
            "[1 General]\nReel Sound Volume = 0.3\nOld Removed Setting = 7\n");
        Game = GameSession.Start(folder);
        Game.Run("devcommands");
    }

    // A test starts with no line out, an empty bag and tackle, on the Meadows shore.
    public GameSession Fresh()
    {
        var player = Player.m_localPlayer;
        ValheimDeepWaters.FishingController.Shutdown();
        player.UnequipAllItems();
        player.GetInventory().RemoveAll();
        ValheimDeepWaters.Tackle.Get(player).RemoveAll();
        Game.Run("go shore");
        return Game;
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }
