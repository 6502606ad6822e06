/*
 * Stand-in for BepInEx's logging: a log source prints each message to the console with its level
 * and source, as BepInEx's console does.
 */
namespace BepInEx.Logging;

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
