/*
 * Sorts each action row into one activity group and each group into a settings section, and builds
 * all its lookup tables once, when the class is first used. Of tries keys from most to least
 * specific: the reading flag, the action ID (item actions are offset by ItemActionBase), the
 * effect key, the item's category and subcategory through OfItem, then the action type, with Other
 * as the last resort. SectionByGroup is built from Sections, so a group absent from Sections
 * (other than Other) makes SectionOf and Label throw KeyNotFoundException. Index and the section
 * map use ToDictionary, so an ID listed under two groups, or a group listed in two sections,
 * throws during type initialization and leaves the whole class unusable.
 */
namespace ActionSpeed.Core;

/// <summary>
/// An activity group with a speed setting of its own, in the order the settings list them.
/// </summary>
public enum Group
{
    Meals, Snacks, Drinks, Medicine, Sickness, Moods, Toilet, Washing, Sleep, Nap,
    Reading, Games, Music, Dancing, QuietTime, Relaxing, Workouts,
    Cleaning, Organizing, BoilingWater, Power, Unpacking, Salvaging,
    Planting, Watering, Harvesting, Tending,
    Repairs, Reinforcing, Furnishing, Demolishing, Projects,
    Searching, BreakingIn, Inspecting, Drones, Traps, Throwing, Other
}

/// <summary>
/// A settings section: its name and the groups it lists, in display order.
/// </summary>
public sealed record Section(string Name, IReadOnlyList<Group> Groups);

/// <summary>
/// Pure mapping from an action's identity to the <see cref="Group"/> it
/// belongs to, and from a group to the settings section it is listed in.
///
/// Identity is read from IDs, effect keys, item category and subcategory,
/// and the action type, never from a translated name.
/// </summary>
public static class ActionGroups
{
    /// <summary>
    /// The section <see cref="Group.Other"/> is listed in.
    /// </summary>
    public const string ActionsSection = "Actions";

    /// <summary>
    /// Item actions are keyed <c>ItemActionBase + itemId</c>.
    /// </summary>
    public const int ItemActionBase = 100000000;

    /// <summary>
    /// The settings sections and the groups each lists, in display order.
    /// </summary>
    public static readonly IReadOnlyList<Section> Sections =
    [
        new("Eating", [Group.Meals, Group.Snacks, Group.Drinks]),
        new("Health", [Group.Medicine, Group.Sickness, Group.Moods]),
        new("Hygiene", [Group.Toilet, Group.Washing]),
        new("Rest", [Group.Sleep, Group.Nap]),
        new("Leisure", [Group.Reading, Group.Games, Group.Music, Group.Dancing, Group.QuietTime, Group.Relaxing, Group.Workouts]),
        new("Chores", [Group.Cleaning, Group.Organizing, Group.BoilingWater, Group.Power, Group.Unpacking, Group.Salvaging]),
        new("Farming", [Group.Planting, Group.Watering, Group.Harvesting, Group.Tending]),
        new("Building", [Group.Repairs, Group.Reinforcing, Group.Furnishing, Group.Demolishing, Group.Projects]),
        new("Scavenging", [Group.Searching, Group.BreakingIn, Group.Inspecting, Group.Drones]),
        new("Defense", [Group.Traps, Group.Throwing])
    ];

    // Item categories
    private const int Food = 1;
    private const int Drug = 2;
    private const int Appliance = 4;
    private const int Fertilizer = 11;
    private const int Trap = 12;
    private const int Flower = 15;
    private const int Throwable = 16;
    /// <summary>
    /// StoryItem and Collectible have no ByItemCategory entry; OfItem gives them a group only when
    /// the action is a furniture use.
    /// </summary>
    private const int StoryItem = 18;
    private const int Collectible = 19;

    // Item SubTypes
    private const int Fruit = 6;
    /// <summary>
    /// A Food item whose subtype is Fruit or Snack counts as a snack; any other food subtype,
    /// including 0, counts as a meal.
    /// </summary>
    private const int Snack = 7;
    /// <summary>
    /// SoftDrink and Liquor are tested before the category in OfItem, so an item with either
    /// subtype is a drink whatever its category.
    /// </summary>
    private const int SoftDrink = 9;
    private const int Liquor = 10;

    /// <summary>The action type of a furniture use.</summary>
    private const int FurnitureUse = 0;

    /// <summary>Action ID -> its group.</summary>
    private static readonly Dictionary<int, Group> ById = Index(new Dictionary<Group, int[]>
    {
        [Group.Meals] = [201, 251, 9064],
        [Group.Medicine] = [255, Item(20214)],
        [Group.Sickness] = [133, 134],
        [Group.Moods] = [8, 9, 10, 108, 113, 1620],
        [Group.Toilet] = [112, 136, 1907, 9075],
        [Group.Washing] = [103, 104, 107, 1915, 9085, Item(11009), Item(11010), Item(11011), Item(11012), Item(11013)],
        [Group.Sleep] = [5, 51, 1904, 1941, 8000],
        [Group.Nap] = [7, 106, 200, 1105, 1905, 8001],
        [Group.Reading] = [116],
        [Group.Games] = [101, 111, 126, 252, 1908, 1909, 1913, Item(2508), Item(20207), Item(20208), Item(11006)],
        [Group.Music] = [21, 32, 105, 9066, 9067, 9068, 9076, 9089, 9090, 9094, 9095],
        [Group.Dancing] = [9077, 9078, 9079, 9080],
        [Group.QuietTime] = [20, 22, 24, 31, 35, 114],
        [Group.Relaxing] = [143, 250, 253, 1910, 1911, 1912, 1914, 1950, 1951, 1952, 9063, 9082, Item(31001), Item(20221), Item(20213), Item(20215), Item(20217)],
        [Group.Workouts] = [6, 23, 100, 1916, Item(11001)],
        [Group.Cleaning] = [254, 1623, 9059, 9072],
        [Group.Organizing] = [11, 115, 117, 9098, 9099, 9100, 9131, 9140, 9141],
        [Group.BoilingWater] = [1903],
        [Group.Power] = [1900, 1901, 1902, 1933],
        [Group.Salvaging] = [Item(24116), Item(24123)],
        [Group.Planting] = [1611, 9130, Item(24115), Item(20107)],
        [Group.Watering] = [102, 1615],
        [Group.Harvesting] = [1617, 1624, 1625],
        [Group.Tending] = [1613, 1614, 1616, 1618, 1619, 1920, 9084],
        [Group.Repairs] = [25, 30, 43, 44, 120, 121, 122, 123, 1923, 1924, 1934, 1937, 9073, 9086, 9104, 9109, 9121, 9122, 9127, 9128, 9129],
        [Group.Reinforcing] = [58, 62, 118, 124, 125, 132, 135, 214, 9071, 9096, 9097],
        [Group.Furnishing] = [197, 198, 204, 1607],
        [Group.Demolishing] = [45, 127, 128, 129, 130, 131, 199, 205, 1943],
        [Group.Projects] = [36, 38, 42, 50, 55, 56, 57, 59, 60, 61, 64, 66, 67, 137, 207, 208, 209, 211, 212, 213, 215, 1921, 1922, 9118, 9119, 9123, 9124, 9125, 9126],
        [Group.Searching] = [53, 109, 110, 1100, 1101, 1106, 1506, 1621, 1919, 1925, 1931, 1936, 9083],
        [Group.BreakingIn] = [65, 202, 203, 256, 257, 258, 259, 1102, 1103, 1501, 1502, 1926, 1927, 1928, 1929, 1930, 1945, Item(9045), Item(9046), Item(9069), Item(9070)],
        [Group.Inspecting] = [40, 1104, 1107, 1503, 1504, 1505, 1601, 1602, 1603, 1604, 1605, 1606, 1932, Item(9003), Item(9089), Item(42047), Item(9073)],
        [Group.Drones] = [141, 9056, 9065, 9074, 9092, 9103],
        [Group.Traps] = [63, 1800, 1803, 1805]
    });

    /// <summary>Effect key -> its group.</summary>
    private static readonly Dictionary<string, Group> ByEffect = new()
    {
        ["Action/Item_Generate_BagFurniture"] = Group.Unpacking,
        ["Action/Gift_Bar"] = Group.Unpacking,
        ["Action/Install_Trap"] = Group.Traps,
        ["Action/Dismantle_Trap"] = Group.Traps,
        ["Action/Move_Trap"] = Group.Traps,
        ["Action/Throw_Molotov"] = Group.Throwing,
        ["Action/Throw_ZombieLure"] = Group.Throwing,
        ["Action/Use_LightProp"] = Group.Throwing
    };

    /// <summary>Item category -> its group, for item actions no finer key
    /// decides.</summary>
    private static readonly Dictionary<int, Group> ByItemCategory = new()
    {
        [Drug] = Group.Medicine,
        [Appliance] = Group.Games,
        [Fertilizer] = Group.Tending,
        [Trap] = Group.Traps,
        [Flower] = Group.Relaxing,
        [Throwable] = Group.Throwing
    };

    /// <summary>ActionType -> its group, for rows no finer key reaches.</summary>
    private static readonly Dictionary<int, Group> ByGameType = new()
    {
        [1] = Group.Meals,
        [2] = Group.Nap,
        [3] = Group.Relaxing,
        [4] = Group.Workouts,
        [5] = Group.QuietTime,
        [6] = Group.Medicine,
        [10] = Group.Repairs
    };

    /// <summary>The section each group is listed in, built from
    /// <see cref="Sections"/>; <see cref="Group.Other"/> goes under
    /// <see cref="ActionsSection"/>.
    /// </summary>
    private static readonly Dictionary<Group, string> SectionByGroup = Sections.SelectMany(section => section.Groups.Select(group => (Group: group, Section: section.Name))).Append((Group: Group.Other, Section: ActionsSection)).ToDictionary(pair => pair.Group, pair => pair.Section);

    /// <summary>The group an action falls in, decided in this order:
    ///
    /// <list type="number">
    /// <item>A reading action is <see cref="Group.Reading"/>.</item>
    /// <item>The action ID.</item>
    /// <item>The effect key.</item>
    /// <item>The item category and subcategory, for item actions.</item>
    /// <item>The action type, otherwise <see cref="Group.Other"/>.</item>
    /// </list>
    /// </summary>
    public static Group Of(ActionRow row)
    {
        // The reading flag is checked before anything else, so a reading action is Reading even if
        // its ID, effect or type would map it somewhere else.
        if (row.IsReading)
        {
            return Group.Reading;
        }
        // IDs include item actions at ItemActionBase plus the item ID. For example, item 20214
        // becomes 100020214, which is listed under Medicine. A listed ID outranks the effect key,
        // the item category and the type.
        if (ById.TryGetValue(row.Id, out var byId))
        {
            return byId;
        }
        // Effect must not be null, because Dictionary.TryGetValue throws on a null key; the
        // record's default is an empty string, which matches no key here.
        if (ByEffect.TryGetValue(row.Effect, out var byEffect))
        {
            return byEffect;
        }
        // An ItemCategory of 0 marks a row that is not an item action, so OfItem is skipped. When
        // OfItem returns null, the row falls through to the action type.
        if (row.ItemCategory != 0 && OfItem(row) is { } byItem)
        {
            return byItem;
        }
        // For example, a row with type 10 and no finer match is Repairs, while type 7, absent from
        // ByGameType, ends up as Other.
        return ByGameType.TryGetValue(row.Type, out var byType) ? byType : Group.Other;
    }

    /// <summary>
    /// The section a group is listed in.
    /// </summary>
    public static string SectionOf(Group group) => SectionByGroup[group];

    /// <summary>Label for a group: its section and its name.</summary>
    public static string Label(Group group) => $"{SectionOf(group)}/{group}";

    /// <summary>
    /// The group for an item action, if its item category decides it:
    /// soft drinks and liquor are drinks, other food is a snack when it is
    /// fruit or a snack and a meal otherwise, story items and collectibles
    /// used as furniture are salvaging, and the rest go by category.
    /// </summary>
    private static Group? OfItem(ActionRow row)
    {
        // Only the subtype is checked here, so category 1 with subtype 9 is Drinks, not Meals. The
        // same goes for a subtype of 9 or 10 under any other category.
        if (row.ItemSubCategory is SoftDrink or Liquor)
        {
            return Group.Drinks;
        }
        // Every food item returns here, so food never reaches ByItemCategory. For example, subtype
        // 6 gives Snacks and subtype 3 gives Meals.
        if (row.ItemCategory is Food)
        {
            return row.ItemSubCategory is Fruit or Snack ? Group.Snacks : Group.Meals;
        }
        // The pattern or binds inside the is test, so this reads as category StoryItem or
        // Collectible, and type 0. A story item with any other type gets null and is decided by
        // its action type.
        if (row.ItemCategory is StoryItem or Collectible && row.Type is FurnitureUse)
        {
            return Group.Salvaging;
        }
        // For example, category 12 gives Traps and category 16 gives Throwing. A category missing
        // from the table returns null, which sends Of on to the action-type lookup.
        return ByItemCategory.TryGetValue(row.ItemCategory, out var group) ? group : null;
    }

    /// <summary>An item's action ID.</summary>
    private static int Item(int itemId) => ItemActionBase + itemId;

    /// <summary>
    /// Invert the ID lists: each ID answers to the group it is listed under.
    /// An ID may be listed only once.
    /// </summary>
    private static Dictionary<int, Group> Index(Dictionary<Group, int[]> idsByGroup) =>
        idsByGroup.SelectMany(pair => pair.Value.Select(id => (id, pair.Key))).ToDictionary(pair => pair.id, pair => pair.Key);
}
