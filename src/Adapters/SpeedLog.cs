/*
 * Mirrors each message to the BepInEx log and to its own file, as an error when HookFailure.Is
 * matches and as info otherwise. One lock keeps appends and trims from interleaving.
 */
using System.Runtime.CompilerServices;
using ActionSpeed.Core;
using BepInEx.Logging;

namespace ActionSpeed.Adapters;

// Writes to the BepInEx log and to a file of its own, opened, written a line to and closed each time.
// The file is cut down to its newest part once it has grown too large.
internal sealed class SpeedLog(ManualLogSource bepinex, string path)
{
    private const long TrimAboveBytes = 1024 * 1024;
    private const int KeepBytes = 200 * 1024;

    private readonly object _gate = new();

    public void Write(string message)
    {
        if (HookFailure.Is(message))
        {
            bepinex.LogError(message);
        }
        else
        {
            bepinex.LogInfo(message);
        }

        WriteFileOnly(message);
    }

    public void WriteFileOnly(string message)
    {
        lock (_gate)
        {
            try
            {
                // Failures to write are swallowed, so logging never throws into a hook.
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch (Exception)
            {
            }
        }
    }

    public void TrimIfLarge()
    {
        lock (_gate)
        {
            try
            {
                var file = new FileInfo(path);
                if (!file.Exists || file.Length <= TrimAboveBytes)
                {
                    return;
                }

                // Keeps the last KeepBytes, starting at a whole line. With 1,300,000 bytes the cut
                // falls at 1,095,200 and moves past the next newline; with no newline after it,
                // IndexOf gives -1 and the raw cut point is kept.
                var all = File.ReadAllBytes(path);
                var start = all.Length - KeepBytes;
                var keepFrom = Array.IndexOf(all, (byte)'\n', start) + 1;
                File.WriteAllBytes(path, all[(keepFrom > 0 ? keepFrom : start)..]);
            }
            catch (Exception)
            {
            }
        }
    }
}
