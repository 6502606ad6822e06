/*
 * Stand-in for the game's battle world: agents (the player's, base residents and robots, and
 * enemies) with their walking speed, head bar and action component, furniture that remembers being
 * searched, the effect manager that steps an action's effect, and the workbenches. The fields
 * IL2CPP code reads by offset (an entity's id, an effect's owner, life and type) live in the
 * object's native block.
 */
using System.Runtime.CompilerServices;
using GameCore.HotUpdate;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.Battle.Logic;

public class BaseEntity : Il2CppObjectBase
{
    private const int InstanceIdAt = 16;

    [NativeField(InstanceIdAt)]
    public long InstanceId { get => ReadField<long>(InstanceIdAt); set => WriteField(InstanceIdAt, value); }
}

public class NodeArgs : BaseEntity
{
    private const int OwnerIdAt = 24;

    [NativeField(OwnerIdAt)]
    public long OwnerId { get => ReadField<long>(OwnerIdAt); set => WriteField(OwnerIdAt, value); }
}

public class BtArgs : NodeArgs
{
    private const int MaxLifeDurationAt = 32;
    private const int CurLifeDurationAt = 36;

    [NativeField(MaxLifeDurationAt)]
    public float MaxLifeDuration { get => ReadField<float>(MaxLifeDurationAt); set => WriteField(MaxLifeDurationAt, value); }

    [NativeField(CurLifeDurationAt)]
    public float CurLifeDuration { get => ReadField<float>(CurLifeDurationAt); set => WriteField(CurLifeDurationAt, value); }
}

public enum EffectBtType
{
    None,
    Action,
}

public sealed class EffectBtArgs : BtArgs
{
    private const int ArgsTypeAt = 40;

    [NativeField(ArgsTypeAt)]
    public EffectBtType ArgsType { get => ReadField<EffectBtType>(ArgsTypeAt); set => WriteField(ArgsTypeAt, value); }

    /// <summary>
    /// What the effect has given its owner so far.
    /// </summary>
    public float Given { get; set; }
}

/// <summary>
/// An effect's rule: how much it gives for each second of game time.
/// </summary>
public sealed class BtConfig
{
    public float GivesPerSecond { get; set; }
}

public sealed class BTEffectManager : Il2CppObjectBase
{
    /// <summary>
    /// Steps an effect by deltaTime: its life left falls by that much, and it gives for the time
    /// it stepped.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNode(BtConfig config, EffectBtArgs args, float deltaTime, float unscaledDeltaTime)
    {
        float stepped = Math.Clamp(deltaTime, 0, args.CurLifeDuration);
        args.CurLifeDuration -= stepped;
        args.Given += config.GivesPerSecond * stepped;
    }
}

public class BaseAgent : BaseEntity
{
    public float MoveSpeed { get; set; }

    public List<object> Components { get; } = [];

    public float HeadBarSeconds { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMoveSpeed() => MoveSpeed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowUnitHeadBar(string text, float during) => HeadBarSeconds = during;
}

/// <summary>
/// Someone who lives at the base: a survivor, or a robot.
/// </summary>
public sealed class DynamicNpc : BaseAgent
{
    public bool IsRobot { get; set; }
}

public sealed class AgentManager
{
    private readonly Dictionary<long, BaseAgent> _agents = [];

    public long LeadingRoleId { get; set; }

    public void AddAgent(BaseAgent agent) => _agents[agent.InstanceId] = agent;

    public BaseAgent? GetAgent(long instanceId) => _agents.TryGetValue(instanceId, out BaseAgent? agent) ? agent : null;
}

public sealed class BattleLogicWorld : BaseSingleton<BattleLogicWorld>
{
    public AgentManager? _AgentManager { get; set; }
}

public static class AgentTools
{
    public static T? GetAgentComponent<T>(BaseAgent agent) where T : class =>
        agent.Components.OfType<T>().FirstOrDefault();
}

public enum InstanceIdType
{
    None,
    Furniture,
}

/// <summary>
/// What an agent is doing, and to what.
/// </summary>
public sealed class ActionComponent
{
    public Config_Action? ActionConfig { get; set; }

    public BaseEntity? Target { get; set; }

    public InstanceIdType TargetType { get; set; }

    public (BaseEntity?, InstanceIdType) GetTarget() => (Target, TargetType);
}

public sealed class Furniture : BaseEntity
{
    public bool HasSearched { get; set; }
}

public sealed class ToolTableData
{
    public int State { get; set; }

    public float MakingTime { get; set; }

    public float MakingDuration { get; set; }
}

public sealed class ToolTableManager
{
    public const int Making = 1;

    public Il2CppCollections.Dictionary<long, ToolTableData>? ToolTableMap { get; set; }

    /// <summary>
    /// Starts a craft on the bench, unless it is already making one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartProduction(long furnitureId, float recipeSeconds)
    {
        Il2CppCollections.Dictionary<long, ToolTableData> map = ToolTableMap ??= new();
        if (!map.TryGetValue(furnitureId, out ToolTableData? bench))
            map[furnitureId] = bench = new ToolTableData();
        if (bench.State == Making)
            return;

        bench.State = Making;
        bench.MakingTime = 0;
        bench.MakingDuration = recipeSeconds;
    }
}
