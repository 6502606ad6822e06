namespace ActionSpeed.Core;

/// <summary>
/// How fast each group's actions go, chosen in the mod's settings.
///
/// One value per <see cref="Group"/>, plus <see cref="Overrides"/> keyed by
/// action ID.
/// </summary>
public sealed record SpeedSettings(IReadOnlyDictionary<Group, float> SpeedByGroup, IReadOnlyDictionary<int, float> Overrides, bool FullBenefits);
