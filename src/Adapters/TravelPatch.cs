/*
 * Scales the seconds the game computes for an expedition trip through a postfix on the travel-time
 * rule. Apply stores the Harmony instance and loggers and must come first. Use stores the speed
 * and places the hook once, the first time a non-game pace is chosen.
 */
using ActionSpeed.Core;
using GameCore.HotUpdate;
using HarmonyLib;

namespace ActionSpeed.Adapters;

// Scales the seconds an expedition's trip takes: the hook reads the game's travel time and hands back
// the scaled seconds.
internal static class TravelPatch
{
    private static KindSpeed _speed = KindSpeed.GamePace;
    private static Harmony? _harmony;
    private static Action<string> _log = _ => { };
    private static Action<string> _logFileOnly = _ => { };
    private static HookFailures _failures = new(_ => { }, "");
    private static bool _isHooked;
    private static bool _hasLoggedFirstTrip;

    public static void Apply(Harmony harmony, Action<string> log, Action<string> logFileOnly)
    {
        _harmony = harmony;
        _log = log;
        _logFileOnly = logFileOnly;
        _failures = new HookFailures(log, "changing an expedition trip's time");
    }

    public static void Use(KindSpeed speed)
    {
        _speed = speed;
        // Returning here leaves an already placed hook in place, and ScaleTrip then works with the
        // game pace stored above.
        if (speed.IsGamePace)
        {
            _log("expedition travel takes the game's time");
            return;
        }

        // _isHooked keeps the postfix from being added twice when the speed changes again.
        if (!_isHooked && !Hook())
        {
            return;
        }

        _log($"expedition travel x{speed.Speed:0.##}");
    }

    private static bool Hook()
    {
        if (_harmony is null)
        {
            return false;
        }

        try
        {
            var target = AccessTools.Method(typeof(MapPointRules), nameof(MapPointRules.GetTravelTime), [typeof(Config_MapPoint)])
                ?? throw new MissingMethodException("MapPointRules.GetTravelTime(Config_MapPoint)");

            _harmony.Patch(target, postfix: new HarmonyMethod(typeof(TravelPatch), nameof(ScaleTrip)));
        }
        catch (Exception caught)
        {
            _log($"could not hook expedition travel, it takes the game's time: {caught.Message}");
            return false;
        }

        _isHooked = true;
        return true;
    }

    /// <summary>
    /// Replaces the game's result with Travel.Seconds of it, and logs only the first trip whose
    /// time actually changed. A throw from Travel.Seconds leaves the game's value and is reported.
    /// </summary>
    private static void ScaleTrip(ref int __result)
    {
        try
        {
            var game = __result;
            __result = Travel.Seconds(game, _speed);

            if (_hasLoggedFirstTrip || __result == game)
            {
                return;
            }

            _hasLoggedFirstTrip = true;
            _logFileOnly($"first trip time asked for: game {game} s, now {__result} s");
        }
        catch (Exception caught)
        {
            _failures.Report(caught);
        }
    }
}
