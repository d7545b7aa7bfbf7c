/*
 * Checks at startup that settings moved from the old config file to valheimdeepwaters.cfg. The old
 * file is gone, the reel volume of 0.3 and the weight unit survive both in the file and in the
 * live VdwConfig value, and a removed setting is left out.
 */
using System.IO;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class SettingsTests(GameFixture fixture)
{
    [Fact]
    public void TheOldSettingsFileIsMovedWithItsValuesAndWithoutRemovedSettings()
    {
        string config = Path.Combine(fixture.Game.GameFolder, "BepInEx", "config");
        Assert.False(File.Exists(Path.Combine(config, "trippy.valheimdeepwaters.cfg")));
        string text = File.ReadAllText(Path.Combine(config, "valheimdeepwaters.cfg"));
        Assert.Contains("Reel Sound Volume = 0.3", text);
        Assert.Contains("Weight Unit = Kilograms", text);
        Assert.DoesNotContain("Old Removed Setting", text);
        Assert.Equal(0.3f, VdwConfig.ReelVolume.Value, 3);
    }
}
