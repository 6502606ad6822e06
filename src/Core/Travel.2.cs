/*
 * Scales travel seconds by a speed multiplier.
 */
namespace ActionSpeed.Core;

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
