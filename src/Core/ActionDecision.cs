namespace ActionSpeed.Core;

/// <summary>
/// A decided action duration, the clock rate it runs at, and why.
/// </summary>
public readonly record struct ActionDecision(float During, float Clock, Reason Reason)
{
    /// <summary>How long the action lasts at its clock rate.</summary>
    public float Lasts => During / Clock;
}

/// <summary>
/// Why an action got its duration and clock; the listing prints it.
/// </summary>
public enum Reason
{
    TimedElsewhere,
    Overridden,
    GameSpeed,
    Changed
}
