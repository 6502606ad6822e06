/*
 * Routes each setting through the toolkit's live watcher when the toolkit is loaded and new
 * enough, and otherwise applies it a single time. Callers pass an apply action plus the config
 * entries it reads.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;

namespace ActionSpeed.Adapters;

// The toolkit is an optional dependency: with it, settings are watched live; without it, or with a version
// too old, each setting is applied once at start.
internal static class OptionalLive
{
    public const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";
    public const string MissingNote = "Exiled's Toolkit is not installed, so settings are read once at start. Install Toolkit 0.4.0 or newer to change settings in game without a restart.";

    /// <summary>
    /// Created only on first use, so a log source exists only once there is something to warn
    /// about.
    /// </summary>
    private static readonly Lazy<ManualLogSource> Log =
        new(() => Logger.CreateLogSource(typeof(OptionalLive).Assembly.GetName().Name ?? "Settings"));

    public static bool IsToolkitInstalled => IL2CPPChainloader.Instance.Plugins.ContainsKey(ToolkitGuid);

    /// <summary>
    /// Adapts a single entry: the apply action reads entry.Value each time it runs.
    /// </summary>
    public static void Watch<T>(ConfigEntry<T> entry, Action<T> apply) => Watch(() => apply(entry.Value), entry);

    public static void Watch(Action apply, params ConfigEntryBase[] entries)
    {
        // If the toolkit is loaded but watching fails with a load error, this falls back to
        // ApplyOnce, so the setting is still applied once.
        if (IsToolkitInstalled && TryWatchWithToolkit(apply, entries))
        {
            return;
        }

        ApplyOnce(apply);
    }

    private static bool TryWatchWithToolkit(Action apply, ConfigEntryBase[] entries)
    {
        try
        {
            WatchWithToolkit(apply, entries);
            return true;
        }
        catch (Exception caught) when (caught is TypeLoadException or MissingMethodException or FileNotFoundException or FileLoadException)
        {
            Log.Value.LogWarning($"Exiled's Toolkit is older than 0.4.0, so settings are read once at start: {caught.Message}");
            return false;
        }
    }

    // Kept out of line so the toolkit's assembly is only loaded when this runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WatchWithToolkit(Action apply, ConfigEntryBase[] entries) => LiveSettings.Watch(apply, entries);

    private static void ApplyOnce(Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception caught)
        {
            // A failing apply is logged and swallowed, so it never throws into the caller.
            Log.Value.LogError($"could not apply a setting: {caught}");
        }
    }
}
