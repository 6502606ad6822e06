/*
 * Jobs 6 to 8 through the plug-in's hooks on the stand-in game's effect steps and head bars: full
 * benefits, work speeds and the free second search; then the clock's rules they rest on.
 */
using ActionSpeed.Core;
using GameCore.HotUpdate.Battle.Logic;
using static ActionSpeed.Tests.PluginHost;

namespace ActionSpeed.Tests;

/// <summary>
/// The first three cases go through the plug-in's hooks via PluginHost.RunEffect, where each frame
/// is one game second. The rest check EffectClock, ClockMemo and Walking directly.
/// </summary>
public sealed class EffectClockTests
{
    [Fact]
    public void ASpedUpEffectEndsSoonerGivingAllAndItsBarMatches()
    {
        PluginHost host = Start("[Actions]\nEverything = 2\n");
        Assert.True(host.RunUntilListed());

        // With full benefits the table keeps 600 s, but the effect runs at x2. It takes 300
        // frames, and the 1 per game second still adds up to 600.
        Assert.Equal((300, 600f), RunEffect(Player, SleepId));
        // The head bar is given the table's 600 and shows 600 / 2 = 300.
        Player.ShowUnitHeadBar("act_sleep", DuringOf(SleepId));
        Assert.Equal(300, Player.HeadBarSeconds);
    }

    [Fact]
    public void WorkSpeedsStackOnTheActionsClockForYourPeopleOnly()
    {
        PluginHost host = Start("[Rest]\nAll = 2\n[Work]\nSpeed = 2\nSurvivorSpeed = 1.5\n");
        Assert.True(host.RunUntilListed());

        // Action and work speeds multiply: 600 / (2 × 2) = 150 for you, and 600 / (2 × 1.5) = 200
        // for a survivor.
        Assert.Equal(150, RunEffect(Player, SleepId).Frames);
        Assert.Equal(200, RunEffect(Survivor, SleepId).Frames);
        // The enemy gets only the action's x2, giving 300.
        Assert.Equal(300, RunEffect(Enemy, SleepId).Frames);
    }

    [Fact]
    public void ASecondSearchOfASearchedContainerEndsAtOnce()
    {
        PluginHost host = Start("[Actions]\nFreeSecondSearch = true\n");
        Assert.True(host.RunUntilListed());

        // A searched container ends on the first frame. An unsearched one runs the full 20 game
        // seconds, since no speeds are set.
        Assert.Equal(1, RunEffect(Player, SearchId, new Furniture { HasSearched = true }).Frames);
        Assert.Equal(20, RunEffect(Player, SearchId, new Furniture()).Frames);
        Assert.Contains("action effects hooked for free second searches only", host.Log);
    }

    [Fact]
    public void StepsAreCappedBetweenTheGamesStepAndTheLifeLeft()
    {
        // Going by these four cases, the fourth argument is the wanted step. It is capped at the
        // third (40 → 6), raised to the first when below it (0.5 → 1), and held to the second when
        // that is smaller (0.5 beats 1).
        Assert.Equal(4, EffectClock.Step(1, 10, 6, 4));
        Assert.Equal(6, EffectClock.Step(1, 10, 6, 40));
        Assert.Equal(1, EffectClock.Step(1, 10, 6, 0.5f));
        Assert.Equal(0.5f, EffectClock.Step(1, 0.5f, 6, 40));
        Assert.Equal(6, EffectClock.LongestStep(60));
        // An input of 0 gives no cap at all.
        Assert.Equal(float.PositiveInfinity, EffectClock.LongestStep(0));
        Assert.Equal(300, EffectClock.BarSeconds(600, 2));
        // NaN leaves the bar at the game's length.
        Assert.Equal(600, EffectClock.BarSeconds(600, float.NaN));
    }

    [Fact]
    public void TheMemoKeepsTwoGenerationsAndMissesAFreshEffect()
    {
        ClockMemo memo = new();
        memo.Remember(1, 2);
        memo.Age();
        // An entry remembered before one Age is still found.
        Assert.True(memo.TryRecall(1, false, out float clock));
        Assert.Equal(2, clock);
        // A lookup marked fresh misses even though id 1 is remembered.
        Assert.False(memo.TryRecall(1, true, out _));
        memo.Age();
        memo.Age();
        // After two more Ages the entry is gone, and the miss still sets the out value to the
        // game's pace, 1.
        Assert.False(memo.TryRecall(1, false, out clock));
        Assert.Equal(1, clock);
    }

    [Fact]
    public void AnEffectKeepsItsClockUntilTheWorldChanges()
    {
        EffectClock clock = new();
        // The published map is keyed by action id, and this Effect reports action 5.
        clock.Publish(new Dictionary<int, float> { [5] = 2 });
        Assert.Equal(2, clock.ClockOf(new Effect(1)));

        clock.Publish(new Dictionary<int, float> { [5] = 3 });
        // Effect 1 keeps the 2 it got, even after the map moved to 3. Only a new world id picks up
        // the 3.
        Assert.Equal(2, clock.ClockOf(new Effect(1)));
        Assert.Equal(3, clock.ClockOf(new Effect(2)));
        // A non-action effect runs at the game's pace.
        Assert.Equal(1, clock.ClockOf(new Effect(2) { IsActionEffect = false }));
    }

    /// <summary>
    /// The leading role wins even with the robot flag set. Without residency the robot flag is
    /// ignored and the result is Other. Residents are split by the robot flag.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, Character.Player)]
    [InlineData(false, false, true, Character.Other)]
    [InlineData(false, true, false, Character.Survivor)]
    [InlineData(false, true, true, Character.Robot)]
    public void CharactersAreClassifiedLeadingRoleFirst(bool isLeadingRole, bool isBaseResident, bool isRobot, Character expected) =>
        Assert.Equal(expected, Walking.Classify(isLeadingRole, isBaseResident, isRobot));

    /// <summary>
    /// Every value is fixed except the world id and the action-effect flag, the two inputs the
    /// clock cases vary.
    /// </summary>
    private readonly record struct Effect(long WorldId) : IRunningEffect
    {
        public bool IsActionEffect { get; init; } = true;

        public float FullLife => 10;

        public float LifeLeft => 5;

        public long EffectId => 7;

        public int? OwnersActionId() => 5;

        public int TimeScale() => 10;

        public bool IsOwnersTargetSearched() => false;

        public Character Owner() => Character.Player;
    }
}
