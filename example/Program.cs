/*
 * Does the host's part for a try of the plug-in: fills the stand-in game's tables, loads Exiled's
 * Toolkit when asked, creates Plugin and calls Load as BepInEx's chainloader does, runs Unity's
 * frames until the action listing is written, and then lets the game do once what each hooked job
 * touches, printing the game's value (taken before the plug-in loads) beside the one with the mod.
 * Usage: dotnet run --project example -- <folder> [--toolkit], where <folder> is the BepInEx root.
 */
using System.Reflection;
using ActionSpeed;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using UnityEngine;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

// Registering this GUID in the chainloader's Plugins map is how the run shows the toolkit as
// loaded, so it has to happen before Plugin is created below.
const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";
// Ids of the Sleep and Search rows in actionRows, which Play looks up in the live action table.
const int SleepId = 5, SearchId = 53;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder> [--toolkit]");
    return 2;
}

// Set before Plugin is constructed, because BasePlugin's constructor builds its .cfg path from
// Paths.ConfigPath, which is derived from this root.
Paths.BepInExRootPath = Path.GetFullPath(args[0]);
Directory.CreateDirectory(Paths.BepInExRootPath);
string listPath = Path.Combine(Paths.BepInExRootPath, "action-speed-actions.txt");
// Removes any earlier listing so IsListed waits for one written by this run; the directory was
// just created, so the delete has a folder to look in.
File.Delete(listPath);

// The game's tables: id, language key and its text, the game's seconds, type, effect and looks.
(int Id, string Name, string Text, float During, int EffectId, int ShowId)[] actionRows =
[
    (112, "act_use_toilet", "Use Toilet", 300, 0, 0),
    (SleepId, "act_sleep", "Sleep", 600, 0, 0),
    (100020301, "act_take_painkillers", "Take Painkillers", 60, 0, 0),
    (9001, "act_read_book", "Read Book", 900, 0, 21),
    (SearchId, "act_search", "Search", 20, 7, 0),
    (9002, "act_chat", "Chat", 0, 0, 0),
];
ConfigManager config = BaseSingleton<ConfigManager>.Instance;
config._Config_Action_Dict = NewActionTable();
// Effect 7 is the one the Search row names through its EffectId.
config._Config_Effect_Dict = new() { [7] = new Config_Effect { ConfigName = "Action/Open_Bag" } };
config._Config_Item_Dict = new() { [20301] = new Config_Item { Category = 2 } };
// Fills the language map that ConstantTextTools.GetLocalText reads; a key missing from it comes
// back as the key itself.
config._customCache_k__BackingField = new() { _LanguageMap_k__BackingField = new() };
foreach (var row in actionRows)
    config._customCache_k__BackingField._LanguageMap_k__BackingField[row.Name] = row.Text;

// The battle world: you, a robot and a survivor of your base, and an enemy.
Toolset._TimeScale = 10;
// Agent 1, made below, is the leading role, that is the player.
AgentManager agents = new() { LeadingRoleId = 1 };
BattleLogicWorld.Instance._AgentManager = agents;
BaseAgent player = Agent(new BaseAgent(), 1);
BaseAgent robot = Agent(new DynamicNpc { IsRobot = true }, 2);
BaseAgent survivor = Agent(new DynamicNpc(), 3);
BaseAgent enemy = Agent(new BaseAgent(), 4);
// Already searched, so the Search effect run on it in Play stands for a second search.
Furniture container = new() { InstanceId = 100, HasSearched = true };
BTEffectManager effects = new();
// Each one-second step gives 0.1, so a 600 s Sleep at the game's pace takes 600 frames and gives
// 60.
BtConfig rest = new() { GivesPerSecond = 0.1f };
ToolTableManager workbenches = new();
Config_MapPoint place = new() { TravelSeconds = 600 };
long nextEffectId = 1000;

// Runs before the plug-in loads, so these are the game's own values, and it crafts on bench 200.
var game = Play(isGamePace: true);

if (args.Contains("--toolkit"))
{
    Assembly toolkit = Assembly.Load("ExiledToolkit");
    IL2CPPChainloader.Instance.Plugins[ToolkitGuid] = new PluginInfo(new BepInPlugin(ToolkitGuid, "Exiled's Toolkit", "0.4.0"));
    Console.WriteLine($"loaded {toolkit.GetName().Name}");
}

Plugin plugin = new();
plugin.Load();
// Waits up to 20 s of wall time for a listing of actionRows.Length + 1 lines, that is 7.
RunFrames(TimeSpan.FromSeconds(20), () => IsListed());
Console.WriteLine();
Console.WriteLine("action durations in the table, game -> with the mod (seconds):");
PrintDurations();
Console.WriteLine();
Console.WriteLine($"{Path.GetFileName(listPath)}:");
Console.WriteLine(string.Join(Environment.NewLine, File.ReadAllLines(listPath)));

Console.WriteLine();
Console.WriteLine("the game reloads its action table");
// A new dictionary replaces the table object, not just its values; the frame loop then runs the
// full 5.5 s, since isDone is always false.
config._Config_Action_Dict = NewActionTable();
RunFrames(TimeSpan.FromSeconds(5.5), () => false);
PrintDurations();

// Crafts on bench 201, because StartProduction leaves a bench already in the Making state
// untouched, so reusing 200 would change nothing.
var mod = Play(isGamePace: false);
Console.WriteLine();
Console.WriteLine("game -> with the mod:");
Console.WriteLine($"  your Sleep effect: {game.Sleep.Frames} frames giving {game.Sleep.Given:0.##} -> {mod.Sleep.Frames} frames giving {mod.Sleep.Given:0.##}");
Console.WriteLine($"  its head bar: {game.Bar:0.##} s -> {mod.Bar:0.##} s");
Console.WriteLine($"  a survivor's Sleep effect: {game.SurvivorSleep.Frames} frames -> {mod.SurvivorSleep.Frames} frames");
Console.WriteLine($"  an enemy's Sleep effect: {game.EnemySleep.Frames} frames -> {mod.EnemySleep.Frames} frames");
Console.WriteLine($"  a second search of a searched container: {game.SecondSearch.Frames} frames -> {mod.SecondSearch.Frames} frames");
Console.WriteLine($"  a craft: {game.Craft.Duration:0.##} s with a bar of {game.Craft.Bar:0.##} s -> {mod.Craft.Duration:0.##} s with a bar of {mod.Craft.Bar:0.##} s");
Console.WriteLine($"  a trip: {game.Trip} s -> {mod.Trip} s");
Console.WriteLine($"  walking speed of you {game.Walk[0]:0.##} -> {mod.Walk[0]:0.##}, the robot {game.Walk[1]:0.##} -> {mod.Walk[1]:0.##}," +
    $" a survivor {game.Walk[2]:0.##} -> {mod.Walk[2]:0.##}, an enemy {game.Walk[3]:0.##} -> {mod.Walk[3]:0.##}");
return 0;

Il2CppCollections.Dictionary<int, Config_Action> NewActionTable()
{
    Il2CppCollections.Dictionary<int, Config_Action> table = new();
    foreach (var row in actionRows)
    {
        table[row.Id] = new Config_Action
        {
            ID = row.Id, Name = row.Name, _During_k__BackingField = row.During,
            EffectConfigID = row.EffectId, ShowConfigID = row.ShowId,
        };
    }
    return table;
}

// The id must be set before AddAgent, which keys agents by InstanceId. Every agent walks at 3.5,
// so any difference in walking speed comes from the mod, and RunEffect needs the ActionComponent
// added here.
BaseAgent Agent(BaseAgent agent, long id)
{
    agent.InstanceId = id;
    agent.MoveSpeed = 3.5f;
    agent.Components.Add(new ActionComponent());
    agents.AddAgent(agent);
    return agent;
}

bool IsListed()
{
    try
    {
        // The listing may still be being written, so a read that fails with IOException counts as
        // not done yet.
        return File.Exists(listPath) && File.ReadAllLines(listPath).Length == actionRows.Length + 1;
    }
    catch (IOException)
    {
        return false;
    }
}

void RunFrames(TimeSpan longest, Func<bool> isDone)
{
    DateTime end = DateTime.UtcNow + longest;
    // isDone is checked before each frame, so nothing runs when it already holds; the 10 ms sleep
    // spaces frames in wall time.
    while (!isDone() && DateTime.UtcNow < end)
    {
        FrameLoop.RunFrame();
        Thread.Sleep(10);
    }
}

void PrintDurations()
{
    foreach (var row in actionRows)
        Console.WriteLine($"  {row.Id} {row.Text}: {row.During:0.##} -> {config._Config_Action_Dict![row.Id].During:0.##}");
}

// The game does once what each hooked job touches. The crafts go to a new bench each time, so
// each is a fresh start.
Played Play(bool isGamePace)
{
    Config_Action sleep = config._Config_Action_Dict![SleepId];
    Effect playerSleep = RunEffect(player, sleep, null, InstanceIdType.None);
    player.ShowUnitHeadBar(sleep.Name!, sleep.During);
    Effect survivorSleep = RunEffect(survivor, sleep, null, InstanceIdType.None);
    Effect enemySleep = RunEffect(enemy, sleep, null, InstanceIdType.None);
    Effect secondSearch = RunEffect(player, config._Config_Action_Dict[SearchId], container, InstanceIdType.Furniture);

    long bench = isGamePace ? 200 : 201;
    const float recipeSeconds = 120;
    workbenches.StartProduction(bench, recipeSeconds);
    // A check result with IsCheck true is stored under the bench's id, and Play reads its MakeTime
    // back as the bench's bar.
    Reducer_Web_ToolTable.Trigger_RA_CheckResult(new Ac_ToolTable_CheckResult { IsCheck = true, FurnitureId = bench, MakeTime = recipeSeconds });
    float made = workbenches.ToolTableMap![bench].MakingDuration;

    float[] walk = [player.GetMoveSpeed(), robot.GetMoveSpeed(), survivor.GetMoveSpeed(), enemy.GetMoveSpeed()];
    return new Played(playerSleep, player.HeadBarSeconds, survivorSleep, enemySleep, secondSearch,
        (made, Reducer_Web_ToolTable.CheckResults[bench].MakeTime), MapPointRules.GetTravelTime(place), walk);
}

// Steps an action's effect one game second a frame until its life is spent, as the game does.
Effect RunEffect(BaseAgent agent, Config_Action action, BaseEntity? target, InstanceIdType targetType)
{
    // Never null for the agents made by Agent, each of which holds an ActionComponent.
    ActionComponent doing = AgentTools.GetAgentComponent<ActionComponent>(agent)!;
    doing.ActionConfig = action;
    doing.Target = target;
    doing.TargetType = targetType;
    // Life starts at the action's During, so Search at 20 s takes 20 one-second frames.
    EffectBtArgs effect = new()
    {
        InstanceId = nextEffectId++, OwnerId = agent.InstanceId, ArgsType = EffectBtType.Action,
        MaxLifeDuration = action.During, CurLifeDuration = action.During,
    };
    int frames = 0;
    // The 100,000-frame cap ends the loop even if life never reaches zero.
    for (; effect.CurLifeDuration > 0 && frames < 100_000; frames++)
        effects.UpdateNode(rest, effect, 1f, 0.1f);
    return new Effect(frames, effect.Given);
}

record struct Effect(int Frames, float Given);

record struct Played(Effect Sleep, float Bar, Effect SurvivorSleep, Effect EnemySleep, Effect SecondSearch,
    (float Duration, float Bar) Craft, int Trip, float[] Walk);
