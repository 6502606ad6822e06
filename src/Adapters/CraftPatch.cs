/*
 * Speeds up workbench crafting by hooking the game's start of production and the workbench
 * progress-bar check. Apply stores the Harmony instance and loggers and must run before Use, which
 * places the hooks the first time a non-game pace is chosen. Around each start, Remember snapshots
 * the bench, Shorten compares that snapshot with the bench the game wrote and scales the making
 * duration of a fresh craft, and EndStart closes the start whatever happened. Each of these steps
 * reports to the shared CraftBar. ShowShortened later swaps the time the progress bar is told for
 * the one CraftBar hands back.
 */
using ActionSpeed.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;

using static ActionSpeed.Core.HookFailure;

namespace ActionSpeed.Adapters;

internal static class CraftPatch
{
    /// <summary>
    /// Harmony passes this from Remember to Shorten for the same call; Bench is null when the bench
    /// had no entry before the start.
    /// </summary>
    internal sealed record Before(CraftSnapshot? Bench);

    private static readonly HookSwitch Switch = new();

    private static Harmony? _harmony;
    private static KindSpeed _speed = KindSpeed.GamePace;
    private static Action<string> _log = _ => { };
    private static HookFailures _failures = new(_ => { }, "");
    private static Action<string> _logFileOnly = _ => { };
    private static CraftBar _bar = new(KindSpeed.GamePace);
    private static bool _hasLoggedFirstCraft;
    private static bool _hasLoggedFirstBar;

    public static void Apply(Harmony harmony, Action<string> log, Action<string> logFileOnly)
    {
        _harmony = harmony;
        _log = log;
        _failures = new HookFailures(log, "shortening a craft");
        _logFileOnly = logFileOnly;
    }

    public static void Use(KindSpeed speed)
    {
        _speed = speed;
        // Replaced on every call, so whatever the old CraftBar held about starts in progress is
        // dropped.
        _bar = new CraftBar(speed);
        // Switch.Use is told whether crafting should run faster. When it answers true the patches
        // are placed here, and Placed is called only once Hook succeeds, so a failed hook makes
        // Use return before any speed is logged.
        if (Switch.Use(!speed.IsGamePace))
        {
            if (!Hook())
            {
                return;
            }
            Switch.Placed();
        }

        if (!Switch.IsOn)
        {
            _log("crafting left at the game's pace");
            return;
        }

        _log($"crafting x{speed.Speed:0.##}");
    }

    /// <summary>
    /// Returns false without patching when Apply has not run or the production start can't be
    /// patched. A failed bar patch still returns true, since crafts are shortened without it and
    /// only the bar keeps the game's length.
    /// </summary>
    private static bool Hook()
    {
        if (_harmony is null)
        {
            return false;
        }

        try
        {
            var target = AccessTools.Method(typeof(ToolTableManager), nameof(ToolTableManager.StartProduction))
                ?? throw new MissingMethodException("ToolTableManager.StartProduction");

            // The finalizer runs even when StartProduction throws, so CraftBar always hears that
            // the start ended.
            _harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(CraftPatch), nameof(Remember)),
                postfix: new HarmonyMethod(typeof(CraftPatch), nameof(Shorten)),
                finalizer: new HarmonyMethod(typeof(CraftPatch), nameof(EndStart)));
        }
        catch (Exception caught)
        {
            _log($"could not hook crafting, it stays at the game's pace: {caught.Message}");
            return false;
        }

        try
        {
            var bar = AccessTools.Method(typeof(Reducer_Web_ToolTable), nameof(Reducer_Web_ToolTable.Trigger_RA_CheckResult))
                ?? throw new MissingMethodException("Reducer_Web_ToolTable.Trigger_RA_CheckResult");

            _harmony.Patch(bar,
                postfix: new HarmonyMethod(typeof(CraftPatch), nameof(ShowShortened)));
        }
        catch (Exception caught)
        {
            _log($"could not hook the workbench progress bar, it fills at the game's pace: {caught.Message}");
        }

        return true;
    }

    // Before the game writes the bench: remembers its state and making time.
    private static void Remember(ToolTableManager __instance, long furnitureId, out Before __state)
    {
        // Assigned first, so the out parameter holds null when the switch is off or the snapshot
        // fails; Shorten treats null as nothing to shorten.
        __state = null!;
        if (!Switch.IsOn)
        {
            return;
        }

        try
        {
            _bar.Starting(furnitureId);
            __state = new Before(Snapshot(Bench(__instance, furnitureId)));
        }
        catch (Exception caught)
        {
            _failures.Report(caught);
        }
    }

    // After the game has written the bench: shortens a fresh craft.
    private static void Shorten(ToolTableManager __instance, long furnitureId, Before __state)
    {
        if (!Switch.IsOn)
        {
            return;
        }

        // Reported in finally when the craft is not shortened: a written time of 0 and no applied
        // time.
        var written = 0f;
        float? applied = null;
        try
        {
            var bench = Bench(__instance, furnitureId);
            // KindSpeeds.IsFreshCraft decides from the before and after snapshots whether this
            // call began a craft; a missing snapshot or bench skips scaling altogether.
            if (__state is null || bench is null || !KindSpeeds.IsFreshCraft(__state.Bench, new CraftSnapshot(bench.State, bench.MakingTime)))
            {
                return;
            }

            written = bench.MakingDuration;
            bench.MakingDuration = KindSpeeds.ScaleSeconds(written, _speed);
            applied = bench.MakingDuration;

            if (_hasLoggedFirstCraft)
            {
                return;
            }

            _hasLoggedFirstCraft = true;
            _logFileOnly($"first craft: game length {written:0.##}s, now {bench.MakingDuration:0.##}s");
        }
        catch (Exception caught)
        {
            _failures.Report(caught);
        }
        finally
        {
            // Runs on every path, early returns and failures included, so CraftBar learns of each
            // start; applied stays null unless MakingDuration was rewritten.
            _bar.Started(furnitureId, written, applied);
        }
    }

    private static void EndStart()
    {
        if (Switch.IsOn)
        {
            _bar.StartEnded();
        }
    }

    // Puts the shortened making time on the workbench's progress bar.
    private static void ShowShortened(BaseReduxAction __0)
    {
        if (!Switch.IsOn)
        {
            return;
        }

        try
        {
            var result = __0?.TryCast<Ac_ToolTable_CheckResult>();
            // Only check results flagged IsCheck carry a time to change; other actions, or ones of
            // another type, pass through untouched.
            if (result is null || !result.IsCheck)
            {
                return;
            }

            var told = result.MakeTime;
            result.MakeTime = _bar.Shown(result.FurnitureId, told);
            if (_hasLoggedFirstBar)
            {
                return;
            }

            _hasLoggedFirstBar = true;
            _logFileOnly($"first workbench bar: told {told:0.##}s, shown {result.MakeTime:0.##}s");
        }
        catch (Exception caught)
        {
            _failures.Report(caught);
        }
    }

    /// <summary>
    /// Null when the manager has no map or no bench under that furniture id.
    /// </summary>
    private static ToolTableData? Bench(ToolTableManager manager, long furnitureId) =>
        manager.ToolTableMap is { } map && map.TryGetValue(furnitureId, out var bench) ? bench : null;

    private static CraftSnapshot? Snapshot(ToolTableData? bench) =>
        bench is null ? null : new CraftSnapshot(bench.State, bench.MakingTime);
}
