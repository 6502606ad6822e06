/*
 * Resolves one speed per group: the group's own setting, then its section's, then the overall
 * value, then 1. Any level that Follow rejects falls through to the next, so Everything 2 with a
 * section set to 0 and no group entry resolves to 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ActionSpeed.Core;

public sealed record ConfiguredSpeeds(
    float Everything, IReadOnlyDictionary<string, float> Sections, IReadOnlyDictionary<Group, float> Groups);

public static class GroupSpeeds
{

    public static IReadOnlyDictionary<Group, float> Resolve(ConfiguredSpeeds configured)
    {
        float everything = ActionSpeeds.Follow(configured.Everything) ?? 1f;
        return Enum.GetValues<Group>().ToDictionary(
            group => group,
            group => Own(configured, group) ?? OfSection(configured, group) ?? everything);
    }

    private static float? Own(ConfiguredSpeeds configured, Group group) =>
        configured.Groups.TryGetValue(group, out float speed) ? ActionSpeeds.Follow(speed) : null;

    private static float? OfSection(ConfiguredSpeeds configured, Group group) =>
        configured.Sections.TryGetValue(ActionGroups.SectionOf(group), out float speed) ? ActionSpeeds.Follow(speed) : null;
}
