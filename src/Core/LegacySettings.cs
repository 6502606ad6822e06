/*
 * Reads the old [Actions] section out of raw settings text and rewrites its per-type speeds as a
 * global speed, per-section speeds and per-group speeds. Find decides whether conversion is
 * needed. Migrate then works out the speed each group had under the old types, picks the most
 * common speed overall, then the most common speed per section, and stores 0 wherever a level only
 * repeats the level above it.
 */
using System.Globalization;

namespace ActionSpeed.Core;

public static class LegacySettings
{
    public const string FurnitureUse = "FurnitureUse", Food = "Food", Rest = "Rest", Entertainment = "Entertainment";
    public const string Exercise = "Exercise", Social = "Social", Treatment = "Treatment", Move = "Move";
    public const string Other = "Other", Free = "Free", RepairFurniture = "RepairFurniture", Reading = "Reading";
    public const string EverythingKey = "Everything";

    /// <summary>
    /// Other is not in this list, so settings holding only Other among the old keys are not treated
    /// as old format, and Other is never reported as removed.
    /// </summary>
    private static readonly string[] RetiredActionKeys =
    [
        FurnitureUse,
        Food,
        Rest,
        Entertainment,
        Exercise,
        Social,
        Treatment,
        Move,
        Free,
        RepairFurniture,
        Reading,
    ];

    /// <summary>
    /// Every Group value needs an entry here, because TypeOf indexes this dictionary directly and a
    /// missing group throws KeyNotFoundException during Migrate.
    /// </summary>
    private static readonly Dictionary<Group, string> TypeOfGroup = new()
    {
        [Group.Meals] = Food,
        [Group.Snacks] = Food,
        [Group.Drinks] = Food,
        [Group.Medicine] = Treatment,
        [Group.Sickness] = Other,
        [Group.Moods] = Other,
        [Group.Toilet] = Other,
        [Group.Washing] = Other,
        [Group.Sleep] = Rest,
        [Group.Nap] = Rest,
        [Group.Reading] = Entertainment,
        [Group.Games] = Entertainment,
        [Group.Music] = Entertainment,
        [Group.Dancing] = Entertainment,
        [Group.QuietTime] = Social,
        [Group.Relaxing] = Entertainment,
        [Group.Workouts] = Exercise,
        [Group.Cleaning] = Exercise,
        [Group.Organizing] = Other,
        [Group.BoilingWater] = Other,
        [Group.Power] = Exercise,
        [Group.Unpacking] = FurnitureUse,
        [Group.Salvaging] = FurnitureUse,
        [Group.Planting] = Other,
        [Group.Watering] = Other,
        [Group.Harvesting] = Other,
        [Group.Tending] = Other,
        [Group.Repairs] = RepairFurniture,
        [Group.Reinforcing] = RepairFurniture,
        [Group.Furnishing] = RepairFurniture,
        [Group.Demolishing] = RepairFurniture,
        [Group.Projects] = FurnitureUse,
        [Group.Searching] = Other,
        [Group.BreakingIn] = Other,
        [Group.Inspecting] = Other,
        [Group.Drones] = Other,
        [Group.Traps] = RepairFurniture,
        [Group.Throwing] = RepairFurniture,
        [Group.Other] = Other,
    };

    /// <summary>True for keys of the retired action format.</summary>
    public static bool IsRetiredKey(string key) => RetiredActionKeys.Contains(key);

    /// <summary>Maps an action group to its retired type key.</summary>
    public static string TypeOf(Group group) => TypeOfGroup[group];

    /// <summary>Old <c>[Actions]</c> values when they use retired keys and no <c>Everything</c> key yet.</summary>
    public static IReadOnlyDictionary<string, string>? Find(string settingsText)
    {
        var actions = SectionValues(settingsText, "Actions");
        // Returns null both when no old key is present and when an Everything key shows the
        // section was already converted, so the conversion does not run twice.
        if (!RetiredActionKeys.Any(actions.ContainsKey) || actions.ContainsKey(EverythingKey)) return null;
        return actions;
    }

    /// <summary>Regroups retired type values into sections and groups. Only values that differ stay overridden.</summary>
    public static Migration Migrate(IReadOnlyDictionary<string, string> oldActions)
    {
        var wanted = Enum.GetValues<Group>().ToDictionary(group => group, group => OldSpeed(oldActions, group));
        // Example: three groups at 2, three at 1 and one at 3 leave 2 and 1 tied at three each,
        // and the preferred 1 wins.
        var everything = MostShared(wanted.Values, 1f);

        var actions = new Dictionary<string, float>();
        var groups = new Dictionary<Group, float>();
        foreach (var section in ActionGroups.Sections)
        {
            var value = MostShared(section.Groups.Select(group => wanted[group]), everything);
            // A section equal to the global speed is stored as 0, which the group pass below reads
            // as no section override.
            actions[section.Name] = value == everything ? 0 : value;
        }
        foreach (var (group, speed) in wanted)
        {
            // A group is compared with the speed it would inherit: its section's value when one
            // was kept (above 0), otherwise the global speed.
            var section = actions.TryGetValue(ActionGroups.SectionOf(group), out var value) && value > 0 ? value : everything;
            groups[group] = speed == section ? 0 : speed;
        }

        var removed = RetiredActionKeys.Where(oldActions.ContainsKey).ToList();
        return new(new(everything, actions, groups), removed);
    }

    private static float OldSpeed(IReadOnlyDictionary<string, string> oldActions, Group group)
    {
        // Reading may take its speed from the old Reading key through ActionSpeeds.Follow. When
        // that gives no value, Reading falls back to its type, Entertainment, like the other
        // groups.
        if (group == Group.Reading && ActionSpeeds.Follow(Parse(oldActions, Reading, 0))
            is { } readingSpeed) return readingSpeed;
        // A missing or unparsable type value counts as 1.
        return ActionSpeeds.Clamp(Parse(oldActions, TypeOf(group), 1f));
    }

    /// <summary>Most common value, preferring <paramref name="preferred"/> when tied, then 1, then the smallest.</summary>
    private static float MostShared(IEnumerable<float> speeds, float preferred)
    {
        var counts = speeds.GroupBy(speed => speed).ToDictionary(group => group.Key, group => group.Count());
        var most = counts.Values.Max();
        var shared = counts.Where(pair => pair.Value == most).Select(pair => pair.Key).ToList();
        if (shared.Contains(preferred)) return preferred;
        // Example: counts {2:2, 1:2, 3:1} with preferred 3 leave 2 and 1 tied, and 1 is returned.
        // An empty sequence throws, because Max has no value to return.
        return shared.Contains(1) ? 1 : shared.Min();
    }

    /// <summary>
    /// Parses with the invariant culture, so the decimal separator is a point. A missing key or
    /// unparsable text yields the fallback.
    /// </summary>
    private static float Parse(IReadOnlyDictionary<string, string> values, string key, float missing) =>
        values.TryGetValue(key, out var text)
        && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
        ? value : missing;

    /// <summary>Keys and values of one section in the settings text.</summary>
    private static Dictionary<string, string> SectionValues(string settingsText, string section)
    {
        var values = new Dictionary<string, string>();
        var found = "";
        foreach (var raw in settingsText.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                found = line[1..^1].Trim();
                continue;
            }
            var equals = line.IndexOf('=');
            // A key needs at least one character before the first =. Sections and keys match
            // case-sensitively, and a repeated key keeps its last value.
            if (found == section && equals > 0) values[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }
        return values;
    }
}
