/*
 * Holds walking multipliers for each kind of character, sorts a character into a kind, and returns
 * that kind's multiplier. Characters from outside the base stay at 1. Also scales travel seconds by
 * a speed multiplier.
 */
namespace ActionSpeed.Core;

/// <summary>Walking speed multipliers per kind of character.</summary>
public readonly record struct CharacterSpeeds(float Player, float Robot, float Survivor)
{
    /// <summary>
    /// The comparison is exact, so any value that is not exactly 1 counts as changed.
    /// </summary>
    public bool IsGamePace => Player == 1f && Robot == 1f && Survivor == 1f;
}

/// <summary>The kinds of character that have speeds of their own.</summary>
public enum Character
{
    Player,
    Robot,
    Survivor,
    Other
}

/// <summary>Speeds for walking characters.</summary>
public static class Walking
{
    public const float Slowest = 0.25f, Fastest = 5f;

    /// <summary>Bounds a walking multiplier; non-finite values fall back to 1.</summary>
    public static float Clamp(float multiplier) => float.IsFinite(multiplier) ? Math.Clamp(multiplier, Slowest, Fastest) : 1f;

    /// <summary>
    /// The order matters: the leading role overrides every other flag, and anyone who does not live
    /// in the base is Other, even a robot.
    /// </summary>
    public static Character Classify(bool isLeadingRole, bool isBaseResident, bool isRobot) =>
        isLeadingRole ? Character.Player
            : !isBaseResident ? Character.Other
            : !isRobot ? Character.Survivor
            : Character.Robot;

    public static float SpeedFor(Character walker, CharacterSpeeds speeds) => walker switch
    {
        Character.Player => speeds.Player,
        Character.Robot => speeds.Robot,
        Character.Survivor => speeds.Survivor,
        Character.Other => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(walker), walker, null),
    };
}

/// <summary>Travel durations scaled by a movement speed.</summary>
public static class Travel
{
    /// <summary>The game seconds divided by the speed, at least one; unchanged at game pace
    /// or when there is no time to scale.</summary>
    public static int Seconds(int gameSeconds, KindSpeed speed)
    {
        if (gameSeconds <= 0 || speed.IsGamePace) return gameSeconds;
        // MathF.Round rounds halves to even, so 10 seconds at speed 4 gives 2.5, which rounds to
        // 2.
        return Math.Max(1, (int)MathF.Round(gameSeconds / speed.Speed));
    }
}
