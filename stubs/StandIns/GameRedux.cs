/*
 * Stand-in for the game's UI state: the workbench reducer that keeps each bench's latest check
 * result, whose making time the bench's progress bar shows when it is drawn.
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
    /// Each bench's latest check result, by furniture id.
    /// </summary>
    public static Dictionary<long, Ac_ToolTable_CheckResult> CheckResults { get; } = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Trigger_RA_CheckResult(BaseReduxAction action)
    {
        if (action is Ac_ToolTable_CheckResult { IsCheck: true } result)
            CheckResults[result.FurnitureId] = result;
    }
}
