/*
 * Scales how fast characters walk through a postfix on the agent's move speed. Apply stores the
 * Harmony instance and loggers and must run before Use, which stores the speeds and places the
 * hook the first time a speed is not the game's pace. The postfix multiplies the game's speed by
 * the setting of the character's kind, so everyone outside the base keeps the game's speed.
 */
using ActionSpeed.Core;
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;

namespace ActionSpeed.Adapters;

internal static class WalkPatch
{
    private static readonly HookSwitch Switch = new();

    private static Harmony? _harmony;
    private static CharacterSpeeds _speeds = new(1f, 1f, 1f);
    private static Action<string> _log = _ => { };
    private static HookFailures _failures = new(_ => { }, "");
    private static Action<string> _logFileOnly = _ => { };
    private static bool _hasLoggedFirstWalk;

    public static void Apply(Harmony harmony, Action<string> log, Action<string> logFileOnly)
    {
        _harmony = harmony;
        _log = log;
        _failures = new HookFailures(log, "changing a walking speed");
        _logFileOnly = logFileOnly;
    }

    public static void Use(CharacterSpeeds speeds)
    {
        _speeds = speeds;
        if (Switch.Use(!speeds.IsGamePace))
        {
            if (!Hook())
            {
                return;
            }
            Switch.Placed();
        }

        if (!Switch.IsOn)
        {
            _log("walking left at the game's pace");
            return;
        }

        _log($"walking x{speeds.Player:0.##} for you, x{speeds.Robot:0.##} for the robot, x{speeds.Survivor:0.##} for survivors");
    }

    private static bool Hook()
    {
        if (_harmony is null)
        {
            return false;
        }

        try
        {
            var target = AccessTools.Method(typeof(BaseAgent), nameof(BaseAgent.GetMoveSpeed))
                ?? throw new MissingMethodException("BaseAgent.GetMoveSpeed");

            _harmony.Patch(target, postfix: new HarmonyMethod(typeof(WalkPatch), nameof(Scale)));
        }
        catch (Exception caught)
        {
            _log($"could not hook walking, it keeps the game's speed: {caught.Message}");
            return false;
        }

        return true;
    }

    // After the game has worked out an agent's speed: multiplies it by the setting of its kind.
    private static void Scale(BaseAgent __instance, ref float __result)
    {
        if (!Switch.IsOn)
        {
            return;
        }

        try
        {
            var game = __result;
            __result = game * Walking.SpeedFor(Characters.Of(__instance.InstanceId), _speeds);
            if (_hasLoggedFirstWalk || __result == game)
            {
                return;
            }

            _hasLoggedFirstWalk = true;
            _logFileOnly($"first changed walking speed: game {game:0.##}, now {__result:0.##}");
        }
        catch (Exception caught)
        {
            _failures.Report(caught);
        }
    }
}
