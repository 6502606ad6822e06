/*
 * The rules the action table rests on: which group an action falls in, how group speeds fall
 * through, overrides, the decision per action, the table watch, sliced reading, names and the
 * checked speeds of crafting, travel and work.
 */
using ActionSpeed.Core;

namespace ActionSpeed.Tests;

/// <summary>
/// Checks the Core rules on their own, with hand-built rows, speed maps and callbacks, and no
/// plug-in or game objects behind them.
/// </summary>
public sealed class ActionRulesTests
{
    /// <summary>
    /// The rows fix a precedence. The reading flag beats id 5 (first row), id 5 beats the throw
    /// effect (second), and that effect beats the category keys (third). With no effect, the
    /// category, subcategory and type pick the group, and an unknown id with nothing else set lands
    /// in Other. The method takes type last, while ActionRow takes it third, followed by 60 as the
    /// duration.
    /// </summary>
    [Theory]
    [InlineData(5, true, "Action/Throw_Molotov", 0, 0, 0, Group.Reading)]
    [InlineData(5, false, "Action/Throw_Molotov", 2, 0, 10, Group.Sleep)]
    [InlineData(100020301, false, "Action/Throw_Molotov", 2, 0, 10, Group.Throwing)]
    [InlineData(100020301, false, "", 2, 9, 10, Group.Drinks)]
    [InlineData(100020301, false, "", 1, 7, 10, Group.Snacks)]
    [InlineData(100020301, false, "", 1, 3, 10, Group.Meals)]
    [InlineData(100020301, false, "", 19, 0, 0, Group.Salvaging)]
    [InlineData(100020301, false, "", 19, 0, 10, Group.Repairs)]
    [InlineData(100020301, false, "", 12, 0, 10, Group.Traps)]
    [InlineData(9999, false, "", 0, 0, 7, Group.Other)]
    public void GroupsAreDecidedByTheMostSpecificKey(int id, bool isReading, string effect, int category, int subCategory, int type, Group expected) =>
        Assert.Equal(expected, ActionGroups.Of(new ActionRow(id, "", type, 60, isReading, effect, category, subCategory)));

    [Fact]
    public void GroupSpeedsFallThroughToTheirSectionAndEverything()
    {
        // Zero and NaN in a group count as unset, as does -1 in a section, so those fall through.
        // A value of 30 is out of range.
        Dictionary<Group, float> groups = new() { [Group.Sleep] = 4, [Group.Nap] = 0, [Group.Meals] = 30, [Group.Snacks] = float.NaN };
        Dictionary<string, float> sections = new() { ["Rest"] = 3, ["Eating"] = -1 };

        IReadOnlyDictionary<Group, float> speeds = GroupSpeeds.Resolve(new ConfiguredSpeeds(2, sections, groups));

        Assert.Equal(4, speeds[Group.Sleep]);
        // Nap's 0 falls through to the Rest section's 3.
        Assert.Equal(3, speeds[Group.Nap]);
        // 30 is cut to the top of the range, 20.
        Assert.Equal(20, speeds[Group.Meals]);
        // Snacks' NaN falls to the Eating section, whose -1 falls again to Everything's 2.
        Assert.Equal(2, speeds[Group.Snacks]);
        Assert.Equal(2, speeds[Group.Other]);
        // An Everything of 0 is no speed either, so a group with no value of its own runs at the
        // game's pace, 1.
        Assert.Equal(1, GroupSpeeds.Resolve(new ConfiguredSpeeds(0, sections, groups))[Group.Other]);
    }

    [Fact]
    public void OverridesKeepTheLastValueClampedAndRejectTheRest()
    {
        // Entries are split on commas and trimmed. The empty entry from the double comma is
        // dropped without a rejection, and " 9: 1.5 " is read despite its spaces.
        ParsedOverrides parsed = ActionSpeeds.ParseOverrides("12:2, 15:x, 12:50,, 7:0, 8:1:2, 9: 1.5 ");

        // Id 12 appears twice, and the later 50 wins, clamped to 20. 7:0 fails because a speed
        // must be above 0, and 8:1:2 is refused for its extra field.
        Assert.Equal(new Dictionary<int, float> { [12] = 20, [9] = 1.5f }, parsed.Speeds);
        // Rejected entries come back trimmed and in input order.
        Assert.Equal(["15:x", "7:0", "8:1:2"], parsed.Rejected);
    }

    [Fact]
    public void DecideCoversEachReason()
    {
        // The game duration is 600 s. A decision reads as (duration for the table, speed left to
        // the effect clock, reason).
        ActionRow sleep = new(5, "Sleep", 0, 600);
        Dictionary<Group, float> rested = new() { [Group.Sleep] = 2 };
        Dictionary<Group, float> gamePace = new() { [Group.Sleep] = 1 };

        // A game duration of 0 is not timed by the table, so the decision is 0 with clock 1,
        // whatever the group speed.
        Assert.Equal(new ActionDecision(0, 1, Reason.TimedElsewhere), ActionSpeeds.Decide(sleep with { GameDuring = 0 }, new(rested, new Dictionary<int, float>(), false)));
        // The per-id override of 4 wins over the group's 1: 600 / 4 = 150.
        Assert.Equal(new ActionDecision(150, 1, Reason.Overridden), ActionSpeeds.Decide(sleep, new(gamePace, new Dictionary<int, float> { [5] = 4 }, false)));
        // Speed 1 with the third argument true keeps 600 and is reported as GameSpeed, not
        // Changed.
        Assert.Equal(new ActionDecision(600, 1, Reason.GameSpeed), ActionSpeeds.Decide(sleep, new(gamePace, new Dictionary<int, float>(), true)));
        // With the third argument false, Sleep x2 halves the duration to 600 / 2 = 300, and the
        // clock stays 1.
        Assert.Equal(new ActionDecision(300, 1, Reason.Changed), ActionSpeeds.Decide(sleep, new(rested, new Dictionary<int, float>(), false)));
        // With the third argument true, the duration stays 600 and the x2 moves into the clock
        // instead.
        Assert.Equal(new ActionDecision(600, 2, Reason.Changed), ActionSpeeds.Decide(sleep, new(rested, new Dictionary<int, float>(), true)));
    }

    [Fact]
    public void TheWatchWritesAgainOnANewStampADriftedCanaryOrForget()
    {
        TableWatch watch = new();
        TableStamp stamp = new(1, 2, 3, 4);
        Dictionary<int, float> live = new() { [1] = 50, [2] = 60 };
        // A new watch has recorded nothing, so the first check asks for a write.
        Assert.True(watch.NeedsWrite(stamp, id => live[id]));

        // The watch records the stamp and two maps, and later checks compare the callback's live
        // values against them.
        watch.Written(stamp, new Dictionary<int, float> { [1] = 50, [2] = 60 }, new Dictionary<int, float> { [1] = 100, [2] = 60 });
        // With the same stamp and live values equal to the first map, there is nothing to write.
        Assert.False(watch.NeedsWrite(stamp, id => live[id]));
        // A change in any stamp part, here Language, asks for a write.
        Assert.True(watch.NeedsWrite(stamp with { Language = 9 }, id => live[id]));
        live[1] = 100;
        // Canary 1 now reads 100, the second map's value rather than the first's, which counts as
        // drift.
        Assert.True(watch.NeedsWrite(stamp, id => live[id]));
        live[1] = 50;
        watch.Forget();
        // Forget clears the record, so even unchanged values ask for a write again.
        Assert.True(watch.NeedsWrite(stamp, id => live[id]));
        // The reversed input comes back ascending. The eight picks match floor(k × 19 / 7) for k
        // from 0 to 7, spread over the range with both ends kept.
        Assert.Equal([0, 2, 5, 8, 10, 13, 16, 19], TableWatch.PickCanaries(Enumerable.Range(0, 20).Reverse()));
    }

    [Fact]
    public void ASlicedJobStopsWhenTheSliceIsSpentOrAStepSaysSoAndResumes()
    {
        List<int> ran = [];
        IEnumerable<bool> Steps()
        {
            ran.Add(1);
            yield return true;
            ran.Add(2);
            yield return false;
            ran.Add(3);
            yield return true;
        }
        // The iterator body runs only as Advance pulls it, so ran stays empty until then.
        SlicedJob job = new(Steps());

        // The callback reports whether the slice is spent. With false, steps run until step 2
        // yields false, which ends this slice with the job unfinished.
        Assert.False(job.Advance(() => false));
        Assert.Equal([1, 2], ran);
        // A spent slice still runs one step. Step 3 runs, then Advance returns false because the
        // iterator has not yet reported its end.
        Assert.False(job.Advance(() => true));
        Assert.Equal([1, 2, 3], ran);
        // The third call finds the iterator exhausted and returns true.
        Assert.True(job.Advance(() => true));
        Assert.True(job.IsDone);
    }

    [Fact]
    public void NamesFallBackToTheKey()
    {
        // The lookup returns real text, blank text, null, or the key itself.
        ActionNames names = new(key => key switch { "a" => "Sleep", "b" => " ", "c" => null!, _ => key });

        Assert.Equal("Sleep", names.Name("a"));
        // Whitespace-only and null names fall back to the key, and an empty key comes back as an
        // empty name.
        Assert.Equal("b", names.Name("b"));
        Assert.Equal("c", names.Name("c"));
        Assert.Equal("d", names.Name("d"));
        Assert.Equal("", names.Name(""));
    }

    [Theory]
    [InlineData(2f, 2f, SpeedVerdict.AsWritten)]
    [InlineData(0.1f, 0.25f, SpeedVerdict.Clamped)]
    [InlineData(0f, 1f, SpeedVerdict.Rejected)]
    public void KindSpeedsAreClampedOrRejected(float requested, float speed, SpeedVerdict verdict)
    {
        // A valid speed is kept, 0.1 is raised to the floor of 0.25, and 0 is no speed, so it
        // becomes the game's pace, 1. Requested keeps the input in each row.
        KindSpeed kind = KindSpeed.From(requested);

        Assert.Equal((speed, verdict, requested), (kind.Speed, kind.Verdict, kind.Requested));
        // Complaint gives a message exactly when the value was clamped or rejected.
        Assert.Equal(verdict == SpeedVerdict.AsWritten, KindSpeeds.Complaint("Speed/Travel", kind) is null);
    }
}
