/*
 * Holds walking multipliers for each kind of character, sorts a character into a kind, and returns
 * that kind's multiplier. Characters from outside the base stay at 1.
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
