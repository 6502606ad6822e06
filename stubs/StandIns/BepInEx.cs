/*
 * Stand-in for BepInEx's plug-in attributes, paths and the chainloader's record of a plug-in: what
 * the plug-in and the example use of them, and no more. The example sets the root path as the real
 * host does at start.
 */
namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string guid, string name, string version) : Attribute
{
    public string GUID { get; } = guid;

    public string Name { get; } = name;

    public string Version { get; } = version;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency(string dependencyGuid, BepInDependency.DependencyFlags flags) : Attribute
{
    [Flags]
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    public string DependencyGUID { get; } = dependencyGuid;

    public DependencyFlags Flags { get; } = flags;
}

public static class Paths
{
    public static string BepInExRootPath { get; set; } = "BepInEx";

    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
}

/// <summary>
/// The chainloader's record of a loaded plug-in.
/// </summary>
public sealed class PluginInfo(BepInPlugin metadata)
{
    public BepInPlugin Metadata { get; } = metadata;
}
