/*
 * Job 14: the plug-in's own log file is cut at start when it has grown large, hook failures go to
 * the BepInEx log as errors, and each distinct failure is reported once.
 */
using ActionSpeed.Adapters;
using ActionSpeed.Core;
using BepInEx.Logging;

namespace ActionSpeed.Tests;

/// <summary>
/// Both cases work on real files in a temp folder. The second swaps Console.Out, which the
/// assembly's disabled test parallelization keeps from clashing with other cases.
/// </summary>
public sealed class LoggingTests
{
    [Fact]
    public void ALargeLogIsCutToItsNewestPartAtStart()
    {
        // There are 70,000 lines of 16 bytes each, 1,120,000 bytes in all.
        string old = string.Concat(Enumerable.Range(0, 70_000).Select(line => $"old line {line:D6}\n"));
        PluginHost host = PluginHost.Start("", root => File.WriteAllText(Path.Combine(root, "action-speed.log"), old));

        string log = host.Log;
        Assert.StartsWith("old line 057201\n", log);
        Assert.Contains("old line 069999\n", log);
        Assert.Contains("===== Action Speed 0.9.3 started", log);
    }

    [Fact]
    public void HookFailuresAreErrorsAndReportedOncePerDistinctFault()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "action-speed.log");
        SpeedLog log = new(new ManualLogSource("Action Speed"), path);
        // The second argument is the context that leads each reported failure.
        HookFailures failures = new(log.Write, "shortening a craft");
        StringWriter console = new();
        TextWriter before = Console.Out;
        Console.SetOut(console);
        try
        {
            // A line starting with HookFailure.Prefix goes to the console as an error, and other
            // lines go as info.
            log.Write($"{HookFailure.Prefix} crafting, it stays at the game's pace: gone");
            log.Write("crafting x2");
            failures.Report(new InvalidOperationException("no bench"));
            failures.Report(new InvalidOperationException("no bench"));
            // The repeated "no bench" is reported once, and "no map", being distinct, is reported
            // as well.
            failures.Report(new InvalidOperationException("no map"));
        }
        finally
        {
            Console.SetOut(before);
        }

        string[] lines = console.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("[Error  :Action Speed] could not hook crafting, it stays at the game's pace: gone", lines[0]);
        Assert.Equal("[Info   :Action Speed] crafting x2", lines[1]);
        Assert.Single(lines, line => line.Contains("no bench"));
        Assert.Single(lines, line => line.Contains("no map"));
        // The file gets the context, the fallback, and the exception's type and message.
        Assert.Contains("shortening a craft failed, it keeps the game's duration: System.InvalidOperationException: no bench", File.ReadAllText(path));
    }
}
