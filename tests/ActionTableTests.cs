/*
 * Jobs 2 to 5 and 15 through the plug-in as the host starts it: action speeds written into the
 * game's table, overrides, the listing, a reloaded table and out-of-range speeds.
 */
using static ActionSpeed.Tests.PluginHost;

namespace ActionSpeed.Tests;

/// <summary>
/// Runs the whole plug-in through PluginHost with a config text, then runs frames until the listing
/// has a line per action. Durations are read back from the game's table.
/// </summary>
public sealed class ActionTableTests
{
    [Fact]
    public void SpeedsResolvePerGroupAndCutTheTableWithoutFullBenefits()
    {
        // Toilet's section has no value, so it takes Everything: 300 / 2 = 150. Sleep takes Rest's
        // 3: 600 / 3 = 200. Painkillers' Medicine group beats Health's 5: 60 / 4 = 15.
        PluginHost host = Start("[Actions]\nEverything = 2\nFullBenefits = false\n[Rest]\nAll = 3\n[Health]\nAll = 5\nMedicine = 4\n");

        Assert.True(host.RunUntilListed());
        Assert.Equal(150, DuringOf(ToiletId));
        Assert.Equal(200, DuringOf(SleepId));
        Assert.Equal(15, DuringOf(PainkillersId));
        // Chat's 0 is timed elsewhere and left as it is, hence 4 of 5 changed.
        Assert.Equal(0, DuringOf(ChatId));
        Assert.Contains("4 of 5 actions changed, every action is listed in action-speed-actions.txt", host.Log);
    }

    [Fact]
    public void FullBenefitsKeepTheGamesDurations()
    {
        // FullBenefits is left out, and the table keeps the game's 300 seconds for Toilet.
        PluginHost host = Start("[Actions]\nEverything = 2\n");

        Assert.True(host.RunUntilListed());
        Assert.Equal(300, DuringOf(ToiletId));
        Assert.Contains("sped-up actions give everything they give at the game's pace", host.Log);
    }

    [Fact]
    public void OverridesApplyAndABadEntryIsReported()
    {
        // With only overrides set, 112:4 cuts Toilet to 300 / 4 = 75, and Sleep keeps its 600.
        PluginHost host = Start("[Actions]\nFullBenefits = false\nOverrides = 112:4, 5:x\n");

        Assert.True(host.RunUntilListed());
        Assert.Equal(75, DuringOf(ToiletId));
        Assert.Equal(600, DuringOf(SleepId));
        Assert.Contains("ignored override '5:x', write it as id:speed with a speed above 0", host.Log);
    }

    [Fact]
    public void TheListingHasALineForEveryAction()
    {
        PluginHost host = Start("[Actions]\nEverything = 2\nOverrides = 5:1\n");

        Assert.True(host.RunUntilListed());
        // Rows follow the order of PluginHost.Actions, and only Toilet has a language entry, so
        // the others show their keys. The minute columns show the effective time: Toilet lists 2.5
        // min while its table entry stays 300 s, and Search's 20 s reads 0.3 -> 0.2 min, from 0.33
        // and 0.17 rounded. The override 5:1 leaves Sleep unchanged, with no full benefits note.
        Assert.Equal(
            [
                "id | name | setting | game clock -> with this mod | why",
                "112 | Use Toilet | Hygiene/Toilet | 5.0 min -> 2.5 min, full benefits | Changed",
                "5 | act_sleep | Rest/Sleep | 10.0 min -> 10.0 min | Overridden",
                "100020301 | act_painkillers | Health/Medicine | 1.0 min -> 0.5 min, full benefits | Changed",
                "53 | act_search | Scavenging/Searching | 0.3 min -> 0.2 min, full benefits | Changed",
                "9002 | act_chat | Actions/Other | not timed by this table | TimedElsewhere",
            ],
            File.ReadAllLines(host.ListPath));
    }

    [Fact]
    public void AFailedListingIsReportedOnTheNextSweep()
    {
        // A directory at the listing's path makes the file write fail.
        PluginHost host = Start("", root => Directory.CreateDirectory(Path.Combine(root, "action-speed-actions.txt")));

        // The failure must reach the log within ten seconds of frames.
        Assert.True(host.RunFrames(10, () => host.Log.Contains("could not write action-speed-actions.txt: ")));
    }

    [Fact]
    public void AReloadedTableIsWrittenAgainAndANewLanguageRelists()
    {
        PluginHost host = Start("[Actions]\nEverything = 2\nFullBenefits = false\n");
        Assert.True(host.RunUntilListed());

        // A fresh dictionary with the game's durations replaces the written table, as when the
        // game reloads it.
        Game._Config_Action_Dict = NewActionTable();
        // A new language map gives act_sleep a name, which the next listing must pick up.
        Game._customCache_k__BackingField = new() { _LanguageMap_k__BackingField = new() { ["act_sleep"] = "Sleep" } };

        // Only the 4 timed actions are written again, because Chat's 0 is not counted.
        Assert.True(host.RunFrames(10, () => host.Log.Contains("the game reloaded its action table, 4 durations written again")));
        Assert.Equal(300, DuringOf(SleepId));
        Assert.True(host.RunFrames(2, () => File.ReadAllText(host.ListPath).Contains("5 | Sleep | Rest/Sleep")));
    }

    [Fact]
    public void OutOfRangeSpeedsAreClampedOrRejectedByName()
    {
        // 30 is above the 0.25 to 20 range and is clamped. -1 is rejected outright and falls back
        // to 1. The summary line uses the clamped x20.
        PluginHost host = Start("[Speed]\nCrafting = 30\n[Work]\nSpeed = -1\n");

        Assert.Contains("Speed/Crafting = 30 is outside 0.25 to 20, using 20", host.Log);
        Assert.Contains("Work/Speed = -1 is not a speed above 0, using the game's pace (1)", host.Log);
        Assert.Contains("crafting x20", host.Log);
    }
}
