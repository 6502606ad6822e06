/*
 * Job 1: the plug-in starts in the stand-in host, binds every setting and writes its config file.
 */
using ActionSpeed.Core;

namespace ActionSpeed.Tests;

public sealed class StartTests
{
    [Fact]
    public void LoadWritesEverySettingAndTheBanner()
    {
        // Starts the plug-in with an empty argument; the returned host supplies the config path
        // and the log text that the assertions below read.
        PluginHost host = PluginHost.Start("");

        string config = File.ReadAllText(host.ConfigPath);
        // Prefixing a newline means each key must start a line, so a match inside a comment or
        // another key's name does not count.
        foreach (string key in new[] { "Everything", "FullBenefits", "Overrides", "FreeSecondSearch", "Other" })
            Assert.Contains($"\n{key} = ", config);
        foreach (Section section in ActionGroups.Sections)
        {
            // Slicing from the section header means entries are only searched at or after that
            // header, not earlier in the file.
            string text = config[config.IndexOf($"[{section.Name}]", StringComparison.Ordinal)..];
            // Each section's groups, plus its All entry, must be written with the value 0.
            Assert.All(section.Groups.Select(group => $"{group} = 0").Prepend("All = 0"), entry => Assert.Contains(entry, text));
        }
        Assert.Contains("[Walking]", config);
        Assert.Contains("RobotSpeed = 1", config[config.IndexOf("[Walking]", StringComparison.Ordinal)..]);
        Assert.Contains("Crafting = 1", config[config.IndexOf("[Speed]", StringComparison.Ordinal)..]);
        Assert.Contains("Travel = 1", config);
        Assert.Contains("SurvivorSpeed = 1", config[config.IndexOf("[Work]", StringComparison.Ordinal)..]);
        Assert.Contains("所有动作的速度", config);
        Assert.Contains("===== Action Speed 0.9.3 started", host.Log);
    }
}
