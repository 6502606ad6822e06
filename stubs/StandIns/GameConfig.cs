/*
 * Stand-in for the game's config tables and the rules read off them: the config manager with its
 * action, effect and item tables and the language map, the texts looked up in that map, the map
 * points' trip times and the game's time scale. The example and the tests fill the tables as the
 * game does when it loads them.
 */
using System.Runtime.CompilerServices;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate;

public abstract class BaseSingleton<T> where T : class, new()
{
    private static T? _instance;

    public static bool IsInstanceCreated => _instance is not null;

    public static T Instance => _instance ??= new T();
}

public sealed class ConfigManager : BaseSingleton<ConfigManager>
{
    public Il2CppCollections.Dictionary<int, Config_Action>? _Config_Action_Dict { get; set; }

    public Il2CppCollections.Dictionary<int, Config_Effect>? _Config_Effect_Dict { get; set; }

    public Il2CppCollections.Dictionary<int, Config_Item>? _Config_Item_Dict { get; set; }

    public ConfigCustomCache? _customCache_k__BackingField { get; set; }
}

public sealed class ConfigCustomCache
{
    public Il2CppCollections.Dictionary<string, string>? _LanguageMap_k__BackingField { get; set; }
}

public sealed class Config_Action
{
    public int ID { get; set; }

    public string? Name { get; set; }

    public float _During_k__BackingField { get; set; }

    public float During => _During_k__BackingField;

    public int ActionType { get; set; }

    public int EffectConfigID { get; set; }

    public int ShowConfigID { get; set; }

    public string? FmodPath { get; set; }
}

public sealed class Config_Effect
{
    public string? ConfigName { get; set; }
}

public sealed class Config_Item
{
    public int Category { get; set; }

    public int SubCategory { get; set; }
}

public static class ConstantTextTools
{
    /// <summary>
    /// The language map's text for the key, or the key itself when the map has none.
    /// </summary>
    public static string GetLocalText(string key) =>
        BaseSingleton<ConfigManager>.Instance._customCache_k__BackingField?._LanguageMap_k__BackingField is { } map
            && map.TryGetValue(key, out string? text) ? text : key;
}

public sealed class Config_MapPoint
{
    public int TravelSeconds { get; set; }
}

public static class MapPointRules
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetTravelTime(Config_MapPoint point) => point.TravelSeconds;
}

public static class Toolset
{
    /// <summary>
    /// Game seconds per real second.
    /// </summary>
    public static int _TimeScale { get; set; }
}
