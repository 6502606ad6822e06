/*
 * Jobs 9 to 11 through the plug-in's hooks on the stand-in game's walking speed, workbench and
 * trip times; then the rules they rest on: the craft bar's pairing, fresh crafts, scaled seconds,
 * trip rounding and the hook switch.
 */
using ActionSpeed.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using static ActionSpeed.Tests.PluginHost;

namespace ActionSpeed.Tests;

/// <summary>
/// The first three cases set config through PluginHost.Start and call the game's own methods. The
/// rest check the Core helpers directly.
/// </summary>
public sealed class KindSpeedTests
{
    [Fact]
    public void WalkingSpeedsScaleYourPeopleAndLeaveEnemies()
    {
        // PluginHost gives every agent a base move speed of 3.5.
        Start("[Walking]\nSpeed = 2\nRobotSpeed = 3\nSurvivorSpeed = 9\n");

        // 3.5 × 2 = 7 for you, and 3.5 × 3 = 10.5 for the robot.
        Assert.Equal(7, Player.GetMoveSpeed());
        Assert.Equal(10.5f, Robot.GetMoveSpeed());
        // The survivor's 9 comes out as x5, since 17.5 / 3.5 = 5.
        Assert.Equal(17.5f, Survivor.GetMoveSpeed());
        // The enemy keeps the game's 3.5.
        Assert.Equal(3.5f, Enemy.GetMoveSpeed());
    }

    [Fact]
    public void AFreshCraftAndItsBarAreShortenedAndABusyBenchIsLeftAlone()
    {
        Start("[Speed]\nCrafting = 2\n");
        ToolTableManager benches = new();
        long bench = Random.Shared.NextInt64();

        // The first production is a fresh craft and is halved: 120 → 60.
        benches.StartProduction(bench, 120);
        Ac_ToolTable_CheckResult told = new() { IsCheck = true, FurnitureId = bench, MakeTime = 120 };
        // The check result for the same bench feeds the bar, and it is halved to match.
        Reducer_Web_ToolTable.Trigger_RA_CheckResult(told);
        // A second start on a bench that is already making is left alone, so the 300 never lands.
        benches.StartProduction(bench, 300);

        Assert.Equal(60, benches.ToolTableMap![bench].MakingDuration);
        Assert.Equal(60, Reducer_Web_ToolTable.CheckResults[bench].MakeTime);
    }

    [Fact]
    public void TripsAreScaledToAtLeastASecond()
    {
        Start("[Speed]\nTravel = 2\n");

        Assert.Equal(300, MapPointRules.GetTravelTime(new Config_MapPoint { TravelSeconds = 600 }));
        // 1 / 2 = 0.5 is raised to one second.
        Assert.Equal(1, MapPointRules.GetTravelTime(new Config_MapPoint { TravelSeconds = 1 }));
    }

    [Fact]
    public void TheCraftBarPairsStartsWithWhatIsShown()
    {
        CraftBar bar = new(KindSpeed.From(2));

        // Bench 1's bar is shown between Starting and Started, so it is halved: 120 → 60. Started
        // then has nothing left to pair, so the next show is untouched.
        bar.Starting(1);
        Assert.Equal(60, bar.Shown(1, 120));
        bar.Started(1, 120, 60);
        Assert.Equal(120, bar.Shown(1, 120));

        bar.Starting(2);
        bar.Started(2, 120, 40);
        // Bench 2's show comes after Started(120, 40) and is scaled by that ratio once: 90 × 40 /
        // 120 = 30. The show after it is left alone.
        Assert.Equal(30, bar.Shown(2, 90));
        Assert.Equal(90, bar.Shown(2, 90));

        bar.Starting(3);
        bar.Started(3, 120, 40);
        bar.Starting(3);
        // A repeated start on bench 3 that reports null replaces the earlier pairing, so nothing
        // is scaled.
        bar.Started(3, 0, null);
        Assert.Equal(90, bar.Shown(3, 90));
    }

    [Fact]
    public void OnlyANewlyMakingBenchIsAFreshCraftAndSecondsScaleOnlyWhenTimed()
    {
        // A fresh craft needs a second snapshot value of 0 and a bench that has just turned to
        // Making, from no snapshot or from another state.
        Assert.True(KindSpeeds.IsFreshCraft(null, new CraftSnapshot(KindSpeeds.Making, 0)));
        Assert.True(KindSpeeds.IsFreshCraft(new CraftSnapshot(0, 5), new CraftSnapshot(KindSpeeds.Making, 0)));
        Assert.False(KindSpeeds.IsFreshCraft(new CraftSnapshot(KindSpeeds.Making, 0), new CraftSnapshot(KindSpeeds.Making, 0)));
        // A Making bench with a non-zero second value is not fresh.
        Assert.False(KindSpeeds.IsFreshCraft(null, new CraftSnapshot(KindSpeeds.Making, 3)));
        Assert.Equal(60, KindSpeeds.ScaleSeconds(120, KindSpeed.From(2)));
        // Negative seconds are untimed and pass through unchanged, and the game's pace changes
        // nothing.
        Assert.Equal(-1, KindSpeeds.ScaleSeconds(-1, KindSpeed.From(2)));
        Assert.Equal(120, KindSpeeds.ScaleSeconds(120, KindSpeed.GamePace));
    }

    /// <summary>
    /// 10 / 4 = 2.5 rounds to 2 and 14 / 4 = 3.5 rounds to 4, both to even. 0 stays 0 here.
    /// </summary>
    [Theory]
    [InlineData(10, 4f, 2)]
    [InlineData(14, 4f, 4)]
    [InlineData(0, 4f, 0)]
    [InlineData(600, 1f, 600)]
    public void TripSecondsRoundHalvesToEven(int game, float speed, int expected) =>
        Assert.Equal(expected, Travel.Seconds(game, KindSpeed.From(speed)));

    [Fact]
    public void TheHookSwitchPlacesOnceAndFollowsTheLatestNeed()
    {
        HookSwitch hook = new();
        // Use returns true only when the hook should be placed now: false while it is unneeded,
        // true the first time it is needed.
        Assert.False(hook.Use(false));
        Assert.True(hook.Use(true));
        hook.Placed();
        // After Placed, a later need turns the hook on without placing it again. Dropping the need
        // turns it off.
        Assert.False(hook.Use(true));
        Assert.True(hook.IsOn);
        Assert.False(hook.Use(false));
        Assert.False(hook.IsOn);
    }
}
