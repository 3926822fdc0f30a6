/*
 * Follows Company Relations through trips and quotas. The first test drives launch and orbit
 * events and checks that the buying-rate bonus appears and doubles the rate, that a new quota
 * clears it, and that being fired resets the level. ExplorationRules checks TeamProgression's
 * counting and draw rules directly, then samples the runtime's private NextDraw.
 */
using CrewUpgrades;
using Xunit;

public class TripTests
{
    /// <summary>
    /// The expected rate without the bonus is 1 minus 0.2 per remaining day; for example, 3 days
    /// give 0.4.
    /// </summary>
    static float Rate() => 1f - TimeOfDay.Instance.daysUntilDeadline * 0.2f;

    [Fact]
    public void CompanyBonusFromExplorationsUntilQuotaAndFired()
    {
        Game.Fresh();
        Game.Buy(UpgradeKind.CompanyRelations);
        ExampleHost.Event("/launch 1");
        ExampleHost.Event("/orbit");
        ExampleHost.Event("/launch 3");
        ExampleHost.Event("/orbit");
        // Two trips do not yet activate the bonus or change the rate.
        Assert.False(UpgradeRuntime.State.CompanyActive);
        Assert.Equal(Rate(), Game.Round.companyBuyingRate);
        ExampleHost.Event("/launch 0");
        ExampleHost.Event("/orbit");
        // After a third trip, the tip announces the bonus and the rate doubles.
        Assert.StartsWith("Company bonus: Company buying rate x2", HUDManager.Instance.lastTip);
        Assert.Equal(2 * Rate(), Game.Round.companyBuyingRate);

        ExampleHost.Event("/quota");
        Assert.Equal((false, 0), (UpgradeRuntime.State.CompanyActive, UpgradeRuntime.State.ExplorationsCompleted));
        Assert.Equal(Rate(), Game.Round.companyBuyingRate);
        ExampleHost.Event("/fired");
        Assert.Equal(0, UpgradeRuntime.Level(UpgradeKind.CompanyRelations));
    }

    [Fact]
    public void ExplorationRules()
    {
        UpgradeSettings settings = new UpgradeSettings { CompanyExplorationCount = 2, CompanyChance = 0.5f };
        TeamProgression team = new TeamProgression();
        team.Levels[(int)UpgradeKind.CompanyRelations] = 1;
        // With a count of 2 and a chance of 0.5, repeating moon "a" counts once. The second
        // distinct moon draws 0.7, which loses but marks the roll as done, so moon "c" with a
        // winning draw still returns false.
        Assert.False(team.CompleteExploration("a", 0.1, settings));
        Assert.False(team.CompleteExploration("a", 0.1, settings));
        Assert.Equal(1, team.ExplorationsCompleted);
        Assert.False(team.CompleteExploration("b", 0.7, settings));
        Assert.True(team.CompanyRolled);
        Assert.False(team.CompleteExploration("c", 0.1, settings));

        // NewQuota clears the count and the rolled flag. A count already at 5 returns false for
        // "d". After another new quota, "e" and then "f" with a draw of 0.1 win.
        team.NewQuota(1);
        Assert.Equal((0, false), (team.ExplorationsCompleted, team.CompanyRolled));
        team.ExplorationsCompleted = 5;
        Assert.False(team.CompleteExploration("d", 0.1, settings));
        team.NewQuota(2);
        team.CompleteExploration("e", 0.1, settings);
        Assert.True(team.CompleteExploration("f", 0.1, settings));
        team.ResetAll();
        // ResetAll clears the level and the active flag and sets QuotaMarker to -1.
        Assert.Equal((0, false, -1), (team.Level(UpgradeKind.CompanyRelations), team.CompanyActive, team.QuotaMarker));

        // The host's draw spreads over [0, 1): about a tenth of the draws win a 0.1 chance.
        System.Func<double> draw = HarmonyLib.AccessTools.MethodDelegate<System.Func<double>>(
            HarmonyLib.AccessTools.Method(typeof(UpgradeRuntime), "NextDraw"));
        int below = 0;
        for (int i = 0; i < 2000; i++) if (draw() < 0.1) below++;
        // About 200 of 2000 draws are expected below 0.1; the range 100 to 300 leaves room for
        // chance.
        Assert.InRange(below, 100, 300);
    }
}
