/*
 * Stand-in for Exiled's Toolkit's live settings: applies a setting group now, and again whenever
 * one of its entries changes.
 */
using BepInEx.Configuration;

namespace ExiledToolkit;

public static class LiveSettings
{
    public static void Watch(Action apply, ConfigEntryBase[] entries)
    {
        apply();
        foreach (ConfigEntryBase entry in entries)
            entry.SettingChanged += (_, _) => apply();
    }
}
