/*
 * Starts the plug-in the way BepInEx does, in a BepInEx folder of its own with a config file the
 * test writes first, over a small stand-in game: a few actions in the game's table, you, a robot, a
 * survivor and an enemy. It keeps what the plug-in printed to the BepInEx console, and runs Unity's
 * frames with real time passing.
 */
using ActionSpeed;
using BepInEx;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using UnityEngine;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ActionSpeed.Tests;

internal sealed class PluginHost
{
    public const int ToiletId = 112, SleepId = 5, SearchId = 53, ChatId = 9002, PainkillersId = 100020301;

    /// <summary>
    /// id, language key, the game's seconds, effect id; Painkillers is an item action of a
    /// medicine, Chat is timed elsewhere.
    /// </summary>
    public static readonly (int Id, string Name, float During, int EffectId)[] Actions =
    [
        (ToiletId, "act_use_toilet", 300, 0),
        (SleepId, "act_sleep", 600, 0),
        (PainkillersId, "act_painkillers", 60, 0),
        (SearchId, "act_search", 20, 7),
        (ChatId, "act_chat", 0, 0),
    ];

    private readonly StringWriter _console = new();

    private PluginHost(string root) => Root = root;

    public string Root { get; }

    public Plugin Plugin { get; } = new();

    public string ConfigPath => Plugin.Config.ConfigFilePath;

    public string ListPath => Path.Combine(Root, "action-speed-actions.txt");

    public string Console => _console.ToString();

    public string Log => File.ReadAllText(Path.Combine(Root, "action-speed.log"));

    public static ConfigManager Game => BaseSingleton<ConfigManager>.Instance;

    public static AgentManager Agents { get; } = new() { LeadingRoleId = 1 };

    public static BaseAgent Player { get; } = Agent(new BaseAgent(), 1);

    public static BaseAgent Robot { get; } = Agent(new DynamicNpc { IsRobot = true }, 2);

    public static BaseAgent Survivor { get; } = Agent(new DynamicNpc(), 3);

    public static BaseAgent Enemy { get; } = Agent(new BaseAgent(), 4);

    private static long _nextEffectId = 1000;

    /// <summary>
    /// Writes the config text, fills the game and loads the plug-in.
    /// </summary>
    public static PluginHost Start(string config, Action<string>? beforeLoad = null)
    {
        string root = Directory.CreateTempSubdirectory("action-speed-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        File.WriteAllText(Path.Combine(root, "config", "com.dev.lorrinex.actionspeed.cfg"), config);
        beforeLoad?.Invoke(root);
        Paths.BepInExRootPath = root;
        FillGame();
        PluginHost host = new(root);
        host.Capture(() => host.Plugin.Load());
        return host;
    }

    public static Il2CppCollections.Dictionary<int, Config_Action> NewActionTable()
    {
        Il2CppCollections.Dictionary<int, Config_Action> table = new();
        foreach (var (id, name, during, effectId) in Actions)
            table[id] = new Config_Action { ID = id, Name = name, _During_k__BackingField = during, EffectConfigID = effectId };
        return table;
    }

    public static float DuringOf(int id) => Game._Config_Action_Dict![id].During;

    /// <summary>
    /// Runs frames until isDone holds or the time is up, and tells whether isDone held.
    /// </summary>
    public bool RunFrames(double seconds, Func<bool> isDone)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        bool done = false;
        Capture(() =>
        {
            while (!(done = isDone()) && DateTime.UtcNow < end)
            {
                FrameLoop.RunFrame();
                Thread.Sleep(5);
            }
        });
        return done;
    }

    /// <summary>
    /// Runs frames until the listing of the whole table is written.
    /// </summary>
    public bool RunUntilListed() => RunFrames(10, () =>
    {
        try
        {
            return File.Exists(ListPath) && File.ReadAllLines(ListPath).Length == Actions.Length + 1;
        }
        catch (IOException)
        {
            return false;
        }
    });

    /// <summary>
    /// The agent does the action, and the game steps its effect a game second a frame until its
    /// life is spent; it gives 1 a second.
    /// </summary>
    public static (int Frames, float Given) RunEffect(BaseAgent agent, int actionId, BaseEntity? target = null)
    {
        Config_Action action = Game._Config_Action_Dict![actionId];
        ActionComponent doing = AgentTools.GetAgentComponent<ActionComponent>(agent)!;
        doing.ActionConfig = action;
        doing.Target = target;
        doing.TargetType = target is null ? InstanceIdType.None : InstanceIdType.Furniture;
        EffectBtArgs effect = new()
        {
            InstanceId = _nextEffectId++, OwnerId = agent.InstanceId, ArgsType = EffectBtType.Action,
            MaxLifeDuration = action.During, CurLifeDuration = action.During,
        };
        BTEffectManager manager = new();
        int frames = 0;
        for (; effect.CurLifeDuration > 0 && frames < 10_000; frames++)
            manager.UpdateNode(new BtConfig { GivesPerSecond = 1 }, effect, 1f, 0.1f);
        return (frames, effect.Given);
    }

    public void Capture(Action run)
    {
        TextWriter before = System.Console.Out;
        System.Console.SetOut(_console);
        try
        {
            run();
        }
        finally
        {
            System.Console.SetOut(before);
        }
    }

    private static void FillGame()
    {
        Game._Config_Action_Dict = NewActionTable();
        Game._Config_Effect_Dict = new() { [7] = new Config_Effect { ConfigName = "Action/Open_Bag" } };
        Game._Config_Item_Dict = new() { [20301] = new Config_Item { Category = 2 } };
        Game._customCache_k__BackingField = new() { _LanguageMap_k__BackingField = new() };
        Game._customCache_k__BackingField._LanguageMap_k__BackingField["act_use_toilet"] = "Use Toilet";
        BattleLogicWorld.Instance._AgentManager = Agents;
        Toolset._TimeScale = 10;
    }

    private static BaseAgent Agent(BaseAgent agent, long id)
    {
        agent.InstanceId = id;
        agent.MoveSpeed = 3.5f;
        agent.Components.Add(new ActionComponent());
        Agents.AddAgent(agent);
        return agent;
    }
}
