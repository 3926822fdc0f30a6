/*
 * Drives the ship terminal's upgrades menu with typed commands. It checks listings, purchase,
 * refusals, navigation, the Chinese listing, rollback on a failed save, and persistence across a
 * restart. Game.Type returns the terminal text after typing, and an empty entry confirms the
 * inspected upgrade.
 */
using System.IO;
using CrewUpgrades;
using Xunit;

public class TerminalTests
{
    [Fact]
    public void TerminalPurchaseIsDebitedSavedAndNavigable()
    {
        Game.Fresh();
        Assert.Contains("1. Stamina   0/5   $500", Game.Type("upgrades"));
        Assert.Contains("Next level: $500", Game.Type("1"));
        // Confirming at $500 from 1000 credits leaves 500. Both the credits and the seven-entry
        // Levels array, with Stamina first, are read back from LCSaveFile1.
        string bought = Game.Type("");
        Assert.Contains("Purchased. Applied to the whole crew.", bought);
        Assert.Contains("1. Stamina   1/5   $1000", bought);
        Assert.Contains("Group credits: $500", bought);
        Assert.Equal(500, ES3.Load<int>("GroupCredits", "LCSaveFile1"));
        Assert.Contains("\"Levels\":[1,0,0,0,0,0,0]", ES3.Load<string>("Evrovia.CrewUpgrades.v1", "LCSaveFile1"));

        Assert.Contains("Enter a number to inspect an upgrade", Game.Type("2", "back"));
        Assert.Contains("There was no action supplied with the word \"moons\"", Game.Type("moons"));
        // After "back" leaves the menu, a bare number is no longer accepted as an upgrade choice.
        Assert.Contains("There was no action supplied with the word \"1\"", Game.Type("1"));
        UpgradeTerminal.Chinese = true;
        try { Assert.Contains("1. 体能强化   1/5   $1000", Game.Type("upgrade")); }
        finally { UpgradeTerminal.Chinese = false; }
        // After "cu", "exit" leaves the terminal no longer in use.
        Game.Type("cu", "exit");
        Assert.False(Game.Terminal.terminalInUse);
    }

    [Fact]
    public void RefusalsLeaveLevelsAndCredits()
    {
        Game.Fresh();
        Game.Buy(UpgradeKind.CompanyRelations);
        // "buy" and "confirm" also act as confirmation words. Each refusal leaves credits at 0 and
        // levels unchanged.
        Assert.Contains("Already at maximum level.", Game.Type("upgrades", "7", "buy"));
        Assert.Contains("Not enough group credits.", Game.Type("1", "confirm"));
        // Marks the terminal object as not in use, so the purchase is refused with a prompt to use
        // the ship terminal.
        Game.Terminal.placeableObject.inUse = false;
        Assert.Contains("Use the ship terminal to purchase.", Game.Type("2", ""));
        Assert.Equal((0, 0), (Game.Terminal.groupCredits, UpgradeRuntime.Level(UpgradeKind.ActionTraining)));
    }

    [Fact]
    public void FailedSaveRollsThePurchaseBack()
    {
        Game.Fresh();
        string save = Path.Combine(Game.Root, "saves", "LCSaveFile1");
        string good = File.ReadAllText(save);
        // Replaces the save with unreadable text so saving fails. The purchase must be undone,
        // keeping 1000 credits and level 0, and the finally restores the file.
        File.WriteAllText(save, "not a save file");
        try
        {
            Assert.Contains("Save failed. Credits were not deducted.", Game.Type("upgrades", "2", ""));
            Assert.Equal((1000, 0), (Game.Terminal.groupCredits, UpgradeRuntime.Level(UpgradeKind.ActionTraining)));
        }
        finally { File.WriteAllText(save, good); }
    }

    [Fact]
    public void PurchaseSurvivesAQuitAndRestart()
    {
        string folder = Path.Combine(Game.Root, "restart");
        Directory.CreateDirectory(Path.Combine(folder, "host", "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "host", "BepInEx", "config", "CrewUpgrades.cfg"), "[Local UI]\nChinese = false\n");
        // Two separate runs of the example program share one folder. The second only lists
        // upgrades, showing the level and credits saved by the first.
        Assert.Contains("Purchased. Applied to the whole crew.", Game.RunExample(folder, "upgrades\n1\n\n", "--port", "0"));
        string again = Game.RunExample(folder, "upgrades\n", "--port", "0");
        Assert.Contains("1. Stamina   1/5   $1000", again);
        Assert.Contains("Group credits: $500", again);
    }
}
