/*
 * Confirms that the plugin boots through the BepInEx chain loader and that UpgradeConfig writes
 * and reads its file. The first test checks start-up flags and that patching reported no failures.
 * The second writes a default file, edits some values into bad or out-of-range text, and checks
 * that each falls back to its default.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CrewUpgrades;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginStartsThroughTheChainloaderAndTicks()
    {
        Assert.False(Game.GloveHookedBeforeDelay);
        Assert.True(Object.FindObjectOfType<CrewPlugin>().enabled);
        Assert.Empty(PlayerUpgrades.PatchFailures.Concat(EquipmentUpgrades.PatchFailures));
        Assert.NotNull(Object.FindObjectOfType<CrewDriver>());
        Assert.True(UpgradeRuntime.Ready);
        // The glove hook is absent at start and appears only after a 4.5 s frame followed by one
        // more frame.
        Game.Frames(1, 4.5f);
        Game.Frames(1);
        Assert.True(Game.GloveHooked);
    }

    [Fact]
    public void ConfigFileHoldsEveryKeyAndEditedValuesWithFallbacks()
    {
        string path = Path.Combine(Game.Root, "edited.cfg");
        new UpgradeConfig(new ConfigFile(path, true));
        string written = File.ReadAllText(path);
        Assert.Contains("[01 - Stamina]", written);
        Assert.Contains("## Five comma-separated integer prices", written);
        Assert.Contains("Purchase Prices = 500,1000,2000,4000,8000", written);
        Assert.Contains("Cruiser Hood Opening = true", written);
        Assert.Contains("Chinese = false", File.ReadAllText(Path.Combine(Game.Root, "BepInEx", "config", "CrewUpgrades.cfg")));

        // The edits put a non-number in one price, give a speed list of the wrong length and
        // non-numeric seconds, and set an exploration count of 5000.
        File.WriteAllText(path, written
            .Replace("Purchase Prices = 500,1000,2000,4000,8000", "Purchase Prices = 1,2,x,4,5")
            .Replace("Sprint Speed Multiplier = 1,1.02,1.04,1.06,1.08,1.1", "Sprint Speed Multiplier = 1,2")
            .Replace("Base Sprint Seconds = 11", "Base Sprint Seconds = soon")
            .Replace("Explorations Before Draw = 3", "Explorations Before Draw = 5000"));
        UpgradeSettings read = new UpgradeConfig(new ConfigFile(path, true)).Read();
        // Prices fall back element by element, so only the "x" slot becomes 2000. The short speed
        // list is replaced whole, and the seconds and the count revert to 11 and 3.
        Assert.Equal(new[] { 1, 2, 2000, 4, 5 }, read.StaminaPrices);
        Assert.Equal(new UpgradeSettings().SprintSpeed, read.SprintSpeed);
        Assert.Equal(11f, read.BaseSprintSeconds);
        Assert.Equal(3, read.CompanyExplorationCount);
    }
}
