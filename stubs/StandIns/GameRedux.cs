/*
 * Stand-in for the game's UI state: the workbench reducer that takes a check result and keeps the
 * making time each bench's progress bar shows.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.ReduxUI;

public class BaseReduxAction : Il2CppObjectBase
{
}

public sealed class Ac_ToolTable_CheckResult : BaseReduxAction
{
    public bool IsCheck { get; set; }

    public long FurnitureId { get; set; }

    public float MakeTime { get; set; }
}

public static class Reducer_Web_ToolTable
{
    /// <summary>
    /// Seconds each bench's progress bar shows, by furniture id.
    /// </summary>
    public static Dictionary<long, float> BarSeconds { get; } = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Trigger_RA_CheckResult(BaseReduxAction action)
    {
        if (action is Ac_ToolTable_CheckResult { IsCheck: true } result)
            BarSeconds[result.FurnitureId] = result.MakeTime;
    }
}
