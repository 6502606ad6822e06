/*
 * A Unity component whose Update drives the static ActionWriter. While a write is building it is
 * continued every frame; otherwise, every SweepMilliseconds, ended effects are forgotten and a
 * full sweep runs. Nothing happens until Writer is set.
 */
using ActionSpeed.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ActionSpeed.Adapters;

// Writes action durations again on a game thread: a write in progress is continued each frame,
// and otherwise a full sweep runs every few seconds, since one write at start-up can go stale.
public sealed class SpeedTicker : MonoBehaviour
{
    private const long SweepMilliseconds = 5000;
    private const int MaxLoggedFailures = 3;

    internal static ActionWriter? Writer;
    internal static Action<string> Log = _ => { };

    /// <summary>
    /// The first sweep waits 2500 ms after the component is created.
    /// </summary>
    private long _nextSweepAt = Environment.TickCount64 + 2500;
    private int _failures;

    /// <summary>
    /// Il2CppInterop builds injected components through this pointer constructor.
    /// </summary>
    public SpeedTicker(IntPtr pointer) : base(pointer)
    {
    }

    private void Update()
    {
        var writer = Writer;
        if (writer is null)
        {
            return;
        }

        if (writer.IsBuilding)
        {
            try
            {
                writer.Continue();
            }
            catch (Exception caught)
            {
                Report(caught);
            }

            return;
        }

        var now = Environment.TickCount64;
        if (now < _nextSweepAt)
        {
            return;
        }

        // Set before the sweep, so a failing sweep is retried only after the full wait.
        _nextSweepAt = now + SweepMilliseconds;
        try
        {
            EffectClockPatch.ForgetEnded();
            writer.Sweep();
        }
        catch (Exception caught)
        {
            Report(caught);
        }
    }

    /// <summary>
    /// Keeps Report out of the IL2CPP type registration, so its managed Exception parameter is
    /// never exposed there.
    /// </summary>
    [HideFromIl2Cpp]
    private void Report(Exception ex)
    {
        // The count is never reset, so after three failures over the component's life nothing more
        // is logged.
        _failures++;
        if (_failures <= MaxLoggedFailures)
        {
            Log($"writing action durations failed, tried again in {SweepMilliseconds / 1000}s (logged {_failures} of {MaxLoggedFailures}): {ex}");
        }
    }
}
