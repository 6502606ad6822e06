/*
 * Small helpers for setup and reporting: spotting hook-failure messages by their prefix, tracking
 * whether a hook still has to be placed, and checking a per-kind speed with a verdict. They also
 * word configuration complaints, spot a craft that has just begun, and report each distinct
 * failure only once.
 */
using System;
using System.Collections.Generic;

namespace ActionSpeed.Core;

public static class HookFailure
{
    public const string Prefix = "could not hook";

    public static bool Is(string message) => message.StartsWith(Prefix, StringComparison.Ordinal);
}

public sealed class HookSwitch
{
    public bool IsIn { get; private set; }

    public bool IsOn { get; private set; }

    /// <summary>
    /// Returns true only when the hook is needed and not yet placed; IsOn records the latest need
    /// even after placement.
    /// </summary>
    public bool Use(bool isNeeded)
    {
        IsOn = isNeeded;
        return isNeeded && !IsIn;
    }

    public void Placed() => IsIn = true;
}

public sealed class KindSpeed
{
    public static readonly KindSpeed GamePace = new(1f, 1f, SpeedVerdict.AsWritten);

    private KindSpeed(float speed, float requested, SpeedVerdict verdict)
    {
        Speed = speed;
        Requested = requested;
        Verdict = verdict;
    }

    public float Speed { get; }

    public float Requested { get; }

    public SpeedVerdict Verdict { get; }

    public bool IsGamePace => Speed == 1f;

    /// <summary>
    /// Example: 0.1 gives speed 0.25 marked Clamped, while -1 or NaN gives speed 1 marked Rejected.
    /// Requested keeps the original value for messages.
    /// </summary>
    public static KindSpeed From(float requested)
    {
        if (!float.IsFinite(requested) || requested <= 0)
        {
            return new KindSpeed(1f, requested, SpeedVerdict.Rejected);
        }
        float speed = Math.Clamp(requested, ActionSpeeds.Slowest, ActionSpeeds.Fastest);
        return new KindSpeed(speed, requested, speed == requested ? SpeedVerdict.AsWritten : SpeedVerdict.Clamped);
    }
}

/// <summary>
/// What became of a configured speed: used as written, clamped into range, or rejected.
/// </summary>
public enum SpeedVerdict
{
    AsWritten,
    Clamped,
    Rejected
}

public readonly record struct CraftSnapshot(int State, float MakingTime);

public static class KindSpeeds
{

    public const int Making = 1;


    /// <summary>
    /// AsWritten yields null, meaning there is nothing to report.
    /// </summary>
    public static string? Complaint(string key, KindSpeed speed) => speed.Verdict switch {
        SpeedVerdict.AsWritten => null,
        SpeedVerdict.Clamped => $"{key} = {speed.Requested} is outside {ActionSpeeds.Slowest} to {ActionSpeeds.Fastest}, using {speed.Speed}",
        SpeedVerdict.Rejected => $"{key} = {speed.Requested} is not a speed above 0, using the game's pace (1)",
        var verdict => throw new ArgumentOutOfRangeException(nameof(speed), verdict, "unknown verdict"),
    };

    public static float ScaleSeconds(float gameSeconds, KindSpeed speed) =>
        speed.IsGamePace || !float.IsFinite(gameSeconds) || gameSeconds <= 0 ? gameSeconds : gameSeconds / speed.Speed;

    /// <summary>
    /// True when the craft is now Making with MakingTime 0 and the earlier snapshot is missing or
    /// not Making.
    /// </summary>
    public static bool IsFreshCraft(CraftSnapshot? before, CraftSnapshot after) =>
        after is { State: Making, MakingTime: 0 } && before is not { State: Making };
}

public sealed class DistinctFailures
{

    private readonly HashSet<string> _seen = [];

    /// <summary>
    /// HashSet.Add returns false for a failure already seen, so each text is reported once.
    /// </summary>
    public bool IsNew(string failure) => _seen.Add(failure);
}
