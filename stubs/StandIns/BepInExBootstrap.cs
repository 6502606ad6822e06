/*
 * Stand-in for BepInEx's chainloader base: the plug-ins it has loaded, keyed by GUID.
 */
namespace BepInEx.Bootstrap;

/// <summary>
/// The plug-ins the chainloader has loaded, keyed by GUID.
/// </summary>
public abstract class BaseChainloader
{
    public Dictionary<string, PluginInfo> Plugins { get; } = [];
}
