/*
 * Checks the reasons TeamProgression.TryPurchase gives under default settings: success, a stale
 * seen level, too few credits, max level, and a disabled upgrade. Only the successful purchase
 * changes the credits passed by ref.
 */
using CrewUpgrades;
using Xunit;

public class ProgressionTests
{
    [Fact]
    public void TryPurchaseAnswers()
    {
        UpgradeSettings settings = new UpgradeSettings();
        TeamProgression team = new TeamProgression();
        int credits = 700;
        // The second argument is the level the buyer saw. Passing 0 again once the level is 1
        // yields stale-level.
        PurchaseResult bought = team.TryPurchase(UpgradeKind.Stamina, 0, ref credits, settings);
        Assert.Equal(("ok", 500, 1, 200), (bought.Reason, bought.Cost, bought.NewLevel, credits));
        Assert.Equal("stale-level", team.TryPurchase(UpgradeKind.Stamina, 0, ref credits, settings).Reason);
        PurchaseResult poor = team.TryPurchase(UpgradeKind.Stamina, 1, ref credits, settings);
        Assert.Equal(("insufficient-credits", 0, 200), (poor.Reason, poor.Cost, credits));
        team.Levels[(int)UpgradeKind.Equipment] = 5;
        Assert.Equal("max-level", team.TryPurchase(UpgradeKind.Equipment, 5, ref credits, settings).Reason);
        settings.UpgradeEnabled[(int)UpgradeKind.Interaction] = false;
        Assert.Equal("disabled", team.TryPurchase(UpgradeKind.Interaction, 0, ref credits, settings).Reason);
        Assert.Equal(200, credits);
    }
}
