/*
 * Jobs 12 and 13 as Plugin.Load runs them: old settings moved to the new ones, and settings
 * applied again when they change while Exiled's Toolkit is loaded; then the migration's rules.
 */
using ActionSpeed.Core;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace ActionSpeed.Tests;

/// <summary>
/// The first three cases start the plug-in through PluginHost. The last two call LegacySettings
/// directly.
/// </summary>
public sealed class SettingsTests
{
    /// <summary>
    /// Registering this GUID in the chainloader makes the plug-in see the toolkit as loaded.
    /// </summary>
    private const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";

    [Fact]
    public void OldActionTypesAreMovedOnceAndRetiredKeysDropped()
    {
        // Food and Rest are old action-type keys in [Actions]. Brewing is a retired key under
        // [Speed], and Crafting a current one.
        PluginHost host = PluginHost.Start("[Actions]\nFood = 2\nRest = 3\n\n[Speed]\nBrewing = 2\nCrafting = 1.5\n");

        string config = File.ReadAllText(host.ConfigPath);
        // Food x2 goes to the Eating section and Rest x3 to the Rest section. No speed is shared,
        // so Everything is 1.
        Assert.Contains("moved the old action type speeds to the new settings: Everything x1, Eating/All x2, Rest/All x3", host.Log);
        Assert.Contains("Everything = 1", config);
        // The patterns allow for the ## description lines BepInEx writes between a section header
        // and its key.
        Assert.Matches(@"\[Eating\]\s+(##.*\s+)+All = 2", config);
        Assert.Matches(@"\[Rest\]\s+(##.*\s+)+All = 3", config);
        Assert.DoesNotContain("Food =", config);
        Assert.DoesNotContain("Brewing =", config);
        Assert.Contains("Crafting = 1.5", config);

        // The saved file already has Everything, so the appended Food key is not migrated, and the
        // edited Eating All = 4 stands.
        PluginHost again = PluginHost.Start(config.Replace("All = 2", "All = 4") + "[Actions]\nFood = 5\n");
        Assert.DoesNotContain("moved the old", again.Log);
        Assert.Matches(@"\[Eating\]\s+(##.*\s+)+All = 4", File.ReadAllText(again.ConfigPath));
    }

    [Fact]
    public void WithTheToolkitAChangedEntryAppliesAtOnce()
    {
        IL2CPPChainloader.Instance.Plugins[ToolkitGuid] = new PluginInfo(new BepInPlugin(ToolkitGuid, "Exiled's Toolkit", "0.4.0"));
        try
        {
            PluginHost host = PluginHost.Start("");
            Assert.DoesNotContain("Exiled's Toolkit is not installed", host.Console);

            // Setting Value on the plug-in's own entry raises its change event.
            Entry<float>(host, "Walking", "Speed").Value = 3;
            Entry<float>(host, "Actions", "Everything").Value = 2;

            Assert.Contains("walking x3 for you, x1 for the robot, x1 for survivors", host.Log);
            Assert.Contains("most actions x2, 0 overrides", host.Log);
            // 3.5 × 3 = 10.5, applied without a restart.
            Assert.Equal(10.5f, PluginHost.Player.GetMoveSpeed());
        }
        finally
        {
            // The chainloader's plug-in map is static, so the entry is removed for the cases that
            // run after this one.
            IL2CPPChainloader.Instance.Plugins.Remove(ToolkitGuid);
        }
    }

    [Fact]
    public void WithoutTheToolkitSettingsAreReadOnceWithANote()
    {
        PluginHost host = PluginHost.Start("");

        Entry<float>(host, "Walking", "Speed").Value = 3;

        Assert.Contains("Exiled's Toolkit is not installed, so settings are read once at start.", host.Console);
        // The new value is stored, but no log line follows, because the settings were read once at
        // start.
        Assert.DoesNotContain("walking x3", host.Log);
    }

    [Fact]
    public void MigrationPrefersTheMostSharedSpeedThenOneThenTheSmallest()
    {
        Migration migration = LegacySettings.Migrate(new Dictionary<string, string>
        {
            ["Food"] = "2", ["Rest"] = "2", ["Other"] = "2", ["Treatment"] = "3", ["Reading"] = "4", ["Exercise"] = "x",
        });

        // Three keys share 2, so Everything is 2, and Eating, equal to it, is left at 0 to fall
        // through.
        Assert.Equal(2, migration.Speeds.Everything);
        Assert.Equal(0, migration.Speeds.Sections["Eating"]);
        // Leisure ends at 1 and Games at 0, while Reading's 4 is kept as a group value of its own.
        Assert.Equal(1, migration.Speeds.Sections["Leisure"]);
        Assert.Equal(4, migration.Speeds.Groups[Group.Reading]);
        Assert.Equal(0, migration.Speeds.Groups[Group.Games]);
        // Treatment's 3 lands on the Medicine group.
        Assert.Equal(3, migration.Speeds.Groups[Group.Medicine]);
        // Every key but Other is retired, the unreadable Exercise included, in an order that
        // differs from the input.
        Assert.Equal(["Food", "Rest", "Exercise", "Treatment", "Reading"], migration.RetiredKeys);

        Migration tied = LegacySettings.Migrate(new Dictionary<string, string> { ["Other"] = "4", ["Exercise"] = "3", ["FurnitureUse"] = "2" });
        // No speed is shared here, so Everything falls back to 1, and each value goes to its own
        // section or group.
        Assert.Equal(1, tied.Speeds.Everything);
        Assert.Equal(2, tied.Speeds.Sections["Chores"]);
        Assert.Equal(3, tied.Speeds.Groups[Group.Cleaning]);
        Assert.Equal(0, tied.Speeds.Groups[Group.Unpacking]);
    }

    [Fact]
    public void FindRefusesConvertedOrNewSettings()
    {
        // An existing Everything key marks the settings as already converted.
        Assert.Null(LegacySettings.Find("[Actions]\nFood = 2\nEverything = 1\n"));
        // Other on its own does not count as old settings.
        Assert.Null(LegacySettings.Find("[Actions]\nOther = 2\n"));
        // Old keys outside [Actions] are not read.
        Assert.Null(LegacySettings.Find("[Eating]\nFood = 2\n"));
        // A leading comment line and spaces around the key and value are tolerated.
        Assert.Equal("2", LegacySettings.Find("# old\n[Actions]\n Food = 2 \n")!["Food"]);
    }

    /// <summary>
    /// Bind with a section and key already bound returns the plug-in's entry, and the default given
    /// here is ignored.
    /// </summary>
    private static ConfigEntry<T> Entry<T>(PluginHost host, string section, string key) =>
        host.Plugin.Config.Bind(section, key, default(T)!, "");
}
