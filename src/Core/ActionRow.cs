namespace ActionSpeed.Core;

/// <summary>
/// The fields of a performable action the mod reads.
/// </summary>
public readonly record struct ActionRow(
    int Id,
    string Name,
    /// <summary>
    /// The action type; a furniture use is 0.
    /// </summary>
    int Type,
    float GameDuring,
    bool IsReading = false,
    /// <summary>
    /// The action's effect key, such as Action/Throw_Molotov.
    /// </summary>
    string Effect = "",
    int ItemCategory = 0,
    int ItemSubCategory = 0);
