/*
 * Stand-in for BepInEx's plug-in attributes, paths and chainloader records: what the plug-in and the
 * example use of them, and no more. The example sets the root path as the real host does at start.
 */
namespace BepInEx
{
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
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// The plug-ins the chainloader has loaded, keyed by GUID.
    /// </summary>
    public abstract class BaseChainloader
    {
        public Dictionary<string, PluginInfo> Plugins { get; } = [];
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Prints each message to the console with its level and source, as BepInEx's console does.
    /// </summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}
