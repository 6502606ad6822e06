/*
 * Decides, for each action row, how long it lasts and how fast its effects tick, using the
 * configured group speeds and per-action overrides. Decide leaves rows with no positive duration
 * alone, lets an override win over the group speed, and keeps the game's pace when the group speed
 * is missing or 1. AtSpeed either shortens the duration or keeps it and raises the clock,
 * depending on FullBenefits. ParseOverrides reads the "id:speed" override text, and Describe
 * builds one report line per row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ActionSpeed.Core;


public static class ActionSpeeds
{
    public const float Slowest = 0.25f;

    public const float Fastest = 20f;

    private const float SecondsPerMinute = 60f;

    private const int ReadBookAnimation = 21;

    private static readonly string[] ReadingSounds = ["/kanshu", "/kanbaozhi"];

    /// <summary>
    /// Non-finite input returns 1 because Math.Clamp would pass NaN through unchanged.
    /// </summary>
    public static float Clamp(float speed)
    {
        if (!float.IsFinite(speed))
        {
            return 1f;
        }

        return Math.Clamp(speed, Slowest, Fastest);
    }

    /// <summary>
    /// Example: GameDuring 600 at group speed 2 gives Lasts 300 and clock 1 with FullBenefits off,
    /// or Lasts 600 and clock 2 with it on. An override is checked before the group, so it applies
    /// even where the group runs at 1.
    /// </summary>
    public static ActionDecision Decide(ActionRow row, SpeedSettings settings)
    {
        if (row.GameDuring <= 0)
        {
            return new ActionDecision(row.GameDuring, 1f, Reason.TimedElsewhere);
        }

        if (settings.Overrides.TryGetValue(row.Id, out float overridden))
        {
            return AtSpeed(row, overridden, settings.FullBenefits, Reason.Overridden);
        }

        if (!settings.SpeedByGroup.TryGetValue(ActionGroups.Of(row), out float groupSpeed) || groupSpeed == 1f)
        {
            return new ActionDecision(row.GameDuring, 1f, Reason.GameSpeed);
        }
        return AtSpeed(row, groupSpeed, settings.FullBenefits, Reason.Changed);
    }


    /// <summary>
    /// An effect clock is only needed when FullBenefits is on and at least one group or override
    /// speed differs from 1.
    /// </summary>
    public static bool NeedsClock(SpeedSettings settings) =>
        settings.FullBenefits && settings.SpeedByGroup.Values.Concat(settings.Overrides.Values).Any(speed => speed != 1f);



    /// <summary>
    /// Returns null for NaN, infinite, zero or negative values so the caller falls through to a
    /// broader setting. Other values are clamped, so 30 becomes 20.
    /// </summary>
    public static float? Follow(float configured) =>
        !float.IsFinite(configured) || !(configured > 0) ? null : Clamp(configured);




    /// <summary>
    /// A null sound path leaves only the animation id to match.
    /// </summary>
    public static bool IsReading(int showConfigId, string? fmodPath) =>
        showConfigId == ReadBookAnimation
        || fmodPath != null && ReadingSounds.Any(fmodPath.EndsWith);




    /// <summary>
    /// Example: "12:2, 15:x, 12:50" gives speeds {12: 20} and rejected ["15:x"]. A repeated id
    /// keeps its last value, and empty text gives two empty results.
    /// </summary>
    public static ParsedOverrides ParseOverrides(string text)
    {
        Dictionary<int, float> speeds = [];
        List<string> rejected = [];
        string[] entries = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string entry in entries)
        {
            if (TryParsePair(entry, out int id, out float speed))
            {
                speeds[id] = Clamp(speed);
            }
            else
            {
                rejected.Add(entry);
            }
        }
        return new ParsedOverrides(speeds, rejected);
    }

    public static string Describe(ActionRow row, ActionDecision decision)
    {
        // A clock of 1 means the duration was shortened or left unchanged.
        string fullBenefits = decision.Clock == 1f ? "" : ", full benefits";
        // Example: 600 game seconds shortened at speed 2 reads "10.0 min -> 5.0 min".
        string minutes = row.GameDuring <= 0 ? "not timed by this table" : $"{Minutes(row.GameDuring)} -> {Minutes(decision.Lasts)}{fullBenefits}";
        return $"{row.Id} | {row.Name} | {ActionGroups.Label(ActionGroups.Of(row))} | {minutes} | {decision.Reason}";
    }


    /// <summary>
    /// A speed of 1 with full benefits takes the division branch, which leaves the duration
    /// unchanged at clock 1.
    /// </summary>
    private static ActionDecision AtSpeed(ActionRow row, float speed, bool isFullBenefits, Reason reason) =>
        isFullBenefits && speed != 1 ? new ActionDecision(row.GameDuring, speed, reason) : new ActionDecision(row.GameDuring / speed, 1f, reason);

    /// <summary>
    /// Both outs are set first because the &amp;&amp; chain can stop before either TryParse runs.
    /// The invariant culture reads "1.5" the same way in every locale, and only exactly one colon
    /// is accepted.
    /// </summary>
    private static bool TryParsePair(string entry, out int id, out float speed)
    {
        string[] parts = entry.Split(':', StringSplitOptions.TrimEntries);
        speed = 0;
        id = 0;
        return parts.Length == 2
            && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out id)
            && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out speed)
            && float.IsFinite(speed)
            && speed > 0;
    }

    private static string Minutes(float gameSeconds) => (gameSeconds / SecondsPerMinute).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " min";
}
