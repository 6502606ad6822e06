/*
 * Makes action effects step faster in game time instead of ending early, and keeps head progress
 * bars matched to them. Use places a prefix on the effect manager's node update once the settings
 * need a clock or free second searches. Hook first reads the native field offsets that
 * RunningEffect uses to read each effect's arguments straight from memory. RunFaster asks the
 * shared EffectClock how far to step an effect this frame, and ShortenBar asks it how long a bar
 * should be. The Publish methods and ForgetEnded feed and prune that same clock.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ActionSpeed.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;
using static ActionSpeed.Core.HookFailure;
using Il2CppInterop.Runtime;

namespace ActionSpeed.Adapters;

// Runs an action's effect on a clock matched to its pace, so a sped-up action gives everything it gives
// at the game's pace, and scales the action's progress bar with it.
internal static class EffectClockPatch
{
    private static readonly EffectClock Clock = new();
    private static readonly HookSwitch Switch = new();

    private static Harmony? _harmony;
    private static Action<string> _log = _ => { };
    private static HookFailures _failures = new(_ => { }, "");
    private static Action<string> _logFileOnly = _ => { };
    private static bool _hasLoggedFirstEffect;
    private static bool _hasLoggedFirstReopen;

    /// <summary>
    /// Byte offsets into the native argument objects, filled by FindFields before the update hook
    /// is placed and read by RunningEffect on every step.
    /// </summary>
    private static int _argsTypeAt;
    private static int _fullLifeAt;
    private static int _lifeLeftAt;
    private static int _ownerIdAt;
    private static int _effectIdAt;

    public static void Apply(Harmony harmony, Action<string> log, Action<string> logFileOnly)
    {
        _harmony = harmony;
        _log = log;
        _failures = new HookFailures(log, "running an action's effect faster");
        _logFileOnly = logFileOnly;
    }

    public static void Use(SpeedSettings settings, bool isReopenFree, CharacterSpeeds workSpeeds)
    {
        // A clock is needed when the settings call for one or any character works at a non-game
        // pace; free second searches alone also need the hook, and the log below tells the two
        // cases apart.
        var needsClock = ActionSpeeds.NeedsClock(settings) || !workSpeeds.IsGamePace;
        if (Switch.Use(needsClock || isReopenFree))
        {
            if (!Hook())
            {
                return;
            }

            Switch.Placed();
        }

        if (!Switch.IsOn)
        {
            _log(settings.FullBenefits
                ? "every action effect runs on the game's clock"
                : "full benefits off, sped-up actions end early and give less");
            return;
        }

        _log(needsClock
            ? "sped-up actions give everything they give at the game's pace"
            : "action effects hooked for free second searches only");
    }

    private static bool Hook()
    {
        if (_harmony is null)
        {
            return false;
        }

        try
        {
            // Offsets are found before patching, so a missing field fails the whole hook and
            // RunFaster never reads at an unknown offset.
            FindFields();

            var target = AccessTools.Method(typeof(BTEffectManager), nameof(BTEffectManager.UpdateNode),
                [typeof(BtConfig), typeof(EffectBtArgs), typeof(float), typeof(float)])
                ?? throw new MissingMethodException("BTEffectManager.UpdateNode(BtConfig, EffectBtArgs, float, float)");

            _harmony.Patch(target, prefix: new HarmonyMethod(typeof(EffectClockPatch), nameof(RunFaster)));
        }
        catch (Exception caught)
        {
            _log($"could not hook action effects, sped-up actions keep the game's duration: {caught.Message}");
            return false;
        }

        // Placed only after the update hook succeeds; its own failure is logged and does not undo
        // the clock.
        PatchProgressBar(_harmony, _log);
        return true;
    }

    private static void FindFields()
    {
        _argsTypeAt = OffsetOf(Il2CppClassPointerStore<EffectBtArgs>.NativeClassPtr, "<ArgsType>k__BackingField");
        _fullLifeAt = OffsetOf(Il2CppClassPointerStore<BtArgs>.NativeClassPtr, "<MaxLifeDuration>k__BackingField");
        _lifeLeftAt = OffsetOf(Il2CppClassPointerStore<BtArgs>.NativeClassPtr, "<CurLifeDuration>k__BackingField");
        _ownerIdAt = OffsetOf(Il2CppClassPointerStore<NodeArgs>.NativeClassPtr, "<OwnerId>k__BackingField");
        _effectIdAt = OffsetOf(Il2CppClassPointerStore<BaseEntity>.NativeClassPtr, "<InstanceId>k__BackingField");
    }

    /// <summary>
    /// Looks a field up by its native name in the IL2CPP class. A missing class or field gives an
    /// offset of 0, and any offset of 0 or less throws, so it is never used as a field position.
    /// </summary>
    private static int OffsetOf(IntPtr declaringClass, string name)
    {
        var field = declaringClass == IntPtr.Zero ? IntPtr.Zero : IL2CPP.GetIl2CppField(declaringClass, name);
        var offset = (int)(field == IntPtr.Zero ? 0 : IL2CPP.il2cpp_field_get_offset(field));
        if (offset <= 0)
        {
            throw new MissingFieldException("effect", name);
        }

        return offset;
    }

    // A sped-up action finishes before the bar the game shows for it fills; this scales the bar's length
    // to the clock the action runs on.
    private static void PatchProgressBar(Harmony harmony, Action<string> log)
    {
        try
        {
            var target = AccessTools.Method(typeof(BaseAgent), nameof(BaseAgent.ShowUnitHeadBar));

            harmony.Patch(target, prefix: new HarmonyMethod(typeof(EffectClockPatch), nameof(ShortenBar)));
            log("progress bars of sped-up actions fill with the action");
        }
        catch (Exception caught)
        {
            log($"could not hook the progress bar, sped-up actions finish before their bar fills: {caught.Message}");
        }
    }

    /// <summary>
    /// Prefix that rewrites the bar length before the game shows it; when the agent has no action,
    /// a null action id is passed on to ClockOfAction.
    /// </summary>
    private static void ShortenBar(BaseAgent __instance, ref float during)
    {
        if (!Switch.IsOn)
        {
            return;
        }

        try
        {
            if (__instance is null)
            {
                return;
            }

            var action = AgentTools.GetAgentComponent<ActionComponent>(__instance);
            during = EffectClock.BarSeconds(during, Clock.ClockOfAction(action?.ActionConfig?.ID, new BarOwner(action, __instance.InstanceId)));
        }
        catch (Exception caught)
        {
            _failures.Report(caught);
        }
    }

    /// <summary>
    /// These forward to the one Clock that RunFaster and ShortenBar both read, so both hooks see
    /// what is published here.
    /// </summary>
    public static void Publish(IReadOnlyDictionary<int, float> clockByAction) => Clock.Publish(clockByAction);

    public static void PublishSearches(IReadOnlySet<int> searchActions) => Clock.PublishSearches(searchActions);

    public static void PublishWorkSpeeds(CharacterSpeeds workSpeeds) => Clock.PublishWorkSpeeds(workSpeeds);

    /// <summary>
    /// True only for a furniture target that casts to Furniture and has been searched; a null
    /// action or any other target kind gives false.
    /// </summary>
    private static bool IsTargetSearched(ActionComponent? action)
    {
        if (action is null)
        {
            return false;
        }

        var target = action.GetTarget();
        return target.Item2 == InstanceIdType.Furniture
            && target.Item1?.TryCast<Furniture>()?.HasSearched == true;
    }

    /// <summary>
    /// Lets the Clock drop what it keeps for effects that have ended; SpeedTicker calls it before
    /// each sweep.
    /// </summary>
    public static void ForgetEnded() => Clock.ForgetEnded();

    // Steps an action's effect on its own clock; a second search of a container searched before ends at once.
    private static void RunFaster(BTEffectManager __instance, EffectBtArgs args, ref float deltaTime)
    {
        if (!Switch.IsOn)
        {
            return;
        }

        try
        {
            if (args is null)
            {
                return;
            }

            unsafe
            {
                var effect = new RunningEffect((byte*)args.Pointer, __instance);
                // deltaTime is replaced by ref, so the game steps this effect by the clock's step
                // instead of the frame's. A pace of 1 means the game's own pace, and nothing
                // further is done.
                deltaTime = Clock.StepOf(effect, deltaTime, out var pace);
                if (pace == 1)
                {
                    return;
                }

                // An Instant pace is a container searched before ending at once.
                if (pace == EffectClock.Instant && !_hasLoggedFirstReopen)
                {
                    _hasLoggedFirstReopen = true;
                    _logFileOnly("first search of a container searched before, it ends at once");
                }

                if (_hasLoggedFirstEffect)
                {
                    return;
                }

                _hasLoggedFirstEffect = true;
                _logFileOnly($"first sped-up effect: action effect runs x{pace:0.##}, its full length is {effect.FullLife:0.##}");
            }
        }
        catch (Exception caught)
        {
            _failures.Report(caught);
        }
    }

    /// <summary>
    /// Reads the native arguments of the effect being stepped through the offsets at the moment
    /// each value is asked for, so it is built and used only inside RunFaster while args is alive.
    /// </summary>
    private readonly unsafe struct RunningEffect : IRunningEffect, IEffectOwner
    {
        private readonly byte* _args;
        private readonly BTEffectManager _manager;

        public RunningEffect(byte* args, BTEffectManager manager)
        {
            _args = args;
            _manager = manager;
        }

        public bool IsActionEffect => *(int*)(_args + _argsTypeAt) == (int)EffectBtType.Action;
        public float FullLife => *(float*)(_args + _fullLifeAt);
        public float LifeLeft => *(float*)(_args + _lifeLeftAt);
        public long EffectId => *(long*)(_args + _effectIdAt);

        // The manager that ticks this effect.
        public long WorldId => _manager is null ? 0 : _manager.Pointer.ToInt64();

        /// <summary>
        /// The agent id used to find both the owner character and its action component.
        /// </summary>
        private long OwnerId => *(long*)(_args + _ownerIdAt);

        public int? OwnersActionId() => OwnersAction()?.ActionConfig?.ID;

        public bool IsOwnersTargetSearched() => IsTargetSearched(OwnersAction());

        public Character Owner() => Characters.Of(OwnerId);

        public int TimeScale() => Toolset._TimeScale;

        /// <summary>
        /// Null when the battle world is not created yet or no agent has the owner id; callers then
        /// get a null action id and a false searched check.
        /// </summary>
        private ActionComponent? OwnersAction() =>
            BattleLogicWorld.IsInstanceCreated
                && BattleLogicWorld.Instance._AgentManager?.GetAgent(OwnerId) is { } agent
                    ? AgentTools.GetAgentComponent<ActionComponent>(agent)
                    : null;
    }

    /// <summary>
    /// Gives the Clock an owner for a bar, built from the agent's action and instance id, with no
    /// native effect arguments.
    /// </summary>
    private readonly struct BarOwner(ActionComponent? action, long ownerId) : IEffectOwner
    {
        public bool IsOwnersTargetSearched() => IsTargetSearched(action);

        public Character Owner() => Characters.Of(ownerId);
    }
}
