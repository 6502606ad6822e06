/*
 * Sets up the mod at load: binds every config entry, applies the Harmony patches, and then
 * registers watchers whose callbacks read the entries and push the values into those patches.
 * Before any action entry is bound, the raw config file text is read, and MoveOldSettings uses it
 * after binding. Work, action and free-search settings share one watcher, because they all feed
 * EffectClockPatch.Use together. Walking, crafting and travel each have their own. Finally it
 * gives the SpeedTicker component its log and action writer, then attaches it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ActionSpeed.Adapters;
using ActionSpeed.Core;

namespace ActionSpeed;

[BepInPlugin(Guid, "Action Speed", Version)]
[BepInDependency(OptionalLive.ToolkitGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Also serves as the Harmony instance id, so every patch this plugin applies is registered
    /// under the same id.
    /// </summary>
    private const string Guid = "com.dev.lorrinex.actionspeed";
    private const string Version = "0.9.3";
    /// <summary>
    /// Only text spliced into config descriptions; the range is not enforced here.
    /// </summary>
    private const string ActionRange = "From 0.25 to 20: 1 is the game's pace, 2 is twice as fast.";
    private const string ActionRangeChinese = "范围 0.25 到 20：1 为游戏原速，2 为两倍速。";
    private const string WalkRange = "From 0.25 to 5: 1 is the game's speed, 2 is twice as fast.";
    private const string WalkRangeChinese = "范围 0.25 到 5：1 为游戏原速，2 为两倍速。";

    public override void Load()
    {
        // This only logs; the settings are still bound and watched the same way either way.
        if (!OptionalLive.IsToolkitInstalled)
            Log.LogInfo(OptionalLive.MissingNote);

        SpeedLog log = new(Log, Path.Combine(Paths.BepInExRootPath, "action-speed.log"));
        // Trimmed before the first write, so the start banner and later messages land in the
        // trimmed file.
        log.TrimIfLarge();

        // Captured before BindActions runs, and passed to MoveOldSettings once the action entries
        // exist.
        string actionFileSettings = ActionSettings.ReadFile(Config.ConfigFilePath, log.Write);

        ActionEntries actions = BindActions();
        ConfigEntry<bool> isReopenFree = Config.Bind("Actions", "FreeSecondSearch", false,
            "When true, searching a container you have already searched opens it at once: no time passes, " +
            "so an expedition adds no exposure for it. When false, every search takes the game's time.\n" +
            "设为 true 时，搜寻已经搜过的容器会立即打开：不花时间，外出探索时也不会因此增加暴露值。" +
            "设为 false 时，每次搜寻都按游戏原本的时间进行。");
        WalkEntries walking = BindWalking();
        ConfigEntry<float> byCraft = BindKind("Crafting", "crafting at a workbench", "工作台手工制作");
        ConfigEntry<float> byTravel = BindKind("Travel", "travel between home and an expedition place, both ways; the map shows the new time", "往返家与外出地点的路程，去程和回程都算；地图上显示新的时间");
        WorkEntries work = BindWork();

        Harmony harmony = new(Guid);
        // The writer gets EffectClockPatch's publishing callbacks, so the action list it writes
        // goes through them.
        ActionWriter writer = new(Path.Combine(Paths.BepInExRootPath, "action-speed-actions.txt"),
            log.Write, EffectClockPatch.Publish, EffectClockPatch.PublishSearches);
        // Written before migration and patching, so their messages follow this banner in the log.
        log.Write($"===== Action Speed {Version} started");
        actions.Speeds.MoveOldSettings(actionFileSettings, Config, log.Write);
        EffectClockPatch.Apply(harmony, log.Write, log.WriteFileOnly);
        WalkPatch.Apply(harmony, log.Write, log.WriteFileOnly);
        CraftPatch.Apply(harmony, log.Write, log.WriteFileOnly);
        TravelPatch.Apply(harmony, log.Write, log.WriteFileOnly);

        // Within the callback, the writer and the work speeds are updated before
        // EffectClockPatch.Use receives the new settings.
        OptionalLive.Watch(() =>
            {
                // Settings are re-read in full on each call, so rejected overrides are logged
                // again every time this runs.
                SpeedSettings settings = ReadActions(actions, log.Write);
                CharacterSpeeds workSpeeds = ReadWork(work, log.Write);
                log.Write($"{Describe(settings)}, free second search {(isReopenFree.Value ? "on" : "off")}," +
                    $" work x{workSpeeds.Player:0.##} for you, x{workSpeeds.Robot:0.##} for the robot, x{workSpeeds.Survivor:0.##} for survivors");
                writer.Use(settings, isReopenFree.Value);
                EffectClockPatch.PublishWorkSpeeds(workSpeeds);
                EffectClockPatch.Use(settings, isReopenFree.Value, workSpeeds);
            }, actions.All.Append(isReopenFree).Concat(work.All).ToArray());
        // Walking values only go through Walking.Clamp, so unlike work, crafting and travel, no
        // complaint is logged for them.
        OptionalLive.Watch(() => WalkPatch.Use(ReadWalking(walking)),
            walking.Player, walking.Robot, walking.Survivor);
        // Crafting and travel go through ReadKind, so a bad value is logged with its full key
        // before the patch receives it.
        OptionalLive.Watch<float>(byCraft, (speed) =>
            CraftPatch.Use(ReadKind("Speed/Crafting", speed, log.Write)));
        OptionalLive.Watch<float>(byTravel, (speed) =>
            TravelPatch.Use(ReadKind("Speed/Travel", speed, log.Write)));

        // Both static members are set before AddComponent, so they are already in place when the
        // component is created.
        SpeedTicker.Log = log.Write;
        SpeedTicker.Writer = writer;
        AddComponent<SpeedTicker>();
    }

    /// <summary>
    /// Groups the per-group speed entries with the FullBenefits and Overrides entries, so that
    /// ReadActions and the watcher can treat them as one unit.
    /// </summary>
    private ActionEntries BindActions()
    {
        ActionSettings speeds = ActionSettings.Bind(Config);
        ConfigEntry<bool> fullBenefits = Config.Bind("Actions", "FullBenefits", true,
            "When true, a sped-up action still gives its full effect: a faster sleep rests you as much as " +
            "a normal one. When false, a sped-up action ends early and gives only what it gave in that " +
            "shorter time.\n" +
            "设为 true 时，加速的动作仍有完整效果：睡得更快也能休息得和平常一样足。" +
            "设为 false 时，加速的动作会提前结束，只获得这段较短时间内的效果。");
        // An empty string is the default, so by default no single action has its own speed.
        ConfigEntry<string> overrides = Config.Bind("Actions", "Overrides", "",
            "Speeds for single actions, written as id:speed and separated by commas; these beat every speed " +
            "setting. For example, 112:4 makes Use Toilet four times as fast. Every action and its id is " +
            "listed in BepInEx\\action-speed-actions.txt.\n" +
            "单独设置某个动作的速度，格式为 id:速度，多个用英文逗号分隔，优先于所有速度设置。" +
            "例如 112:4 让上厕所变为四倍速。所有动作及其 id 列在 BepInEx\\action-speed-actions.txt 中。");
        return new(speeds, fullBenefits, overrides);
    }

    /// <summary>
    /// Builds SpeedSettings from three sources: the current per-group speeds, the overrides that
    /// parsed, and the FullBenefits flag. Each rejected override entry is logged, and the rest of
    /// the list still applies.
    /// </summary>
    private static SpeedSettings ReadActions(ActionEntries actions, Action<string> log)
    {
        ParsedOverrides parsed = ActionSpeeds.ParseOverrides(actions.Overrides.Value);
        foreach (string rejected in parsed.Rejected)
            log($"ignored override '{rejected}', write it as id:speed with a speed above 0");
        return new(actions.Speeds.Speeds(), parsed.Speeds, actions.FullBenefits.Value);
    }

    private WalkEntries BindWalking()
    {
        ConfigEntry<float> player = Config.Bind("Walking", "Speed", 1f,
            "How fast you walk, meaning the character you control. " + WalkRange +
            "\n你的行走速度，也就是你操控的那个角色。" + WalkRangeChinese);
        ConfigEntry<float> robot = Config.Bind("Walking", "RobotSpeed", 1f,
            "How fast robots move. " + WalkRange + "\n机器人的移动速度。" + WalkRangeChinese);
        ConfigEntry<float> survivor = Config.Bind("Walking", "SurvivorSpeed", 1f,
            "How fast other people at your base walk. Enemies always keep the game's speed. " + WalkRange +
            "\n基地里其他人的行走速度。敌人始终保持游戏原速。" + WalkRangeChinese);
        return new(player, robot, survivor);
    }

    private WorkEntries BindWork()
    {
        ConfigEntry<float> player = Config.Bind("Work", "Speed", 1f,
            "How fast you do every action, meaning the character you control, on top of each action's own " +
            "speed. The action still gives its full effect. " + ActionRange +
            " 0 or less counts as 1.\n你做每个动作的速度，也就是你操控的那个角色，叠加在各动作自己的速度之上。" +
            "动作仍有完整效果。" + ActionRangeChinese + "0 或更小按 1 计算。");
        ConfigEntry<float> robot = Config.Bind("Work", "RobotSpeed", 1f,
            "How fast robots do every action, on top of each action's own speed. The action still gives its " +
            "full effect. " + ActionRange + " 0 or less counts as 1.\n机器人做每个动作的速度，" +
            "叠加在各动作自己的速度之上。动作仍有完整效果。" + ActionRangeChinese + "0 或更小按 1 计算。");
        ConfigEntry<float> survivor = Config.Bind("Work", "SurvivorSpeed", 1f,
            "How fast other people at your base do every action, on top of each action's own speed. The " +
            "action still gives its full effect. " + ActionRange + " 0 or less counts as 1.\n基地里其他人做每个动作的速度，" +
            "叠加在各动作自己的速度之上。动作仍有完整效果。" + ActionRangeChinese + "0 或更小按 1 计算。");
        return new(player, robot, survivor);
    }

    /// <summary>
    /// Each work entry passes through ReadKind, so an out-of-range value is logged under its own
    /// key. Only the resulting Speed is kept for each character type.
    /// </summary>
    private static CharacterSpeeds ReadWork(WorkEntries work, Action<string> log) =>
        new(ReadKind("Work/Speed", work.Player.Value, log).Speed,
            ReadKind("Work/RobotSpeed", work.Robot.Value, log).Speed,
            ReadKind("Work/SurvivorSpeed", work.Survivor.Value, log).Speed);

    /// <summary>
    /// All three values go through Walking.Clamp, and the clamped results are passed straight to
    /// WalkPatch.Use.
    /// </summary>
    private static CharacterSpeeds ReadWalking(WalkEntries walking) =>
        new(Walking.Clamp(walking.Player.Value), Walking.Clamp(walking.Robot.Value),
            Walking.Clamp(walking.Survivor.Value));

    /// <summary>
    /// Crafting and travel. Each takes its own setting.
    /// </summary>
    private ConfigEntry<float> BindKind(string key, string work, string workChinese) =>
        Config.Bind("Speed", key, 1f, $"Speed of {work}. {ActionRange} 0 or less counts as 1." +
            $"\n{workChinese}的速度。{ActionRangeChinese}0 或更小按 1 计算。");

    /// <summary>
    /// Reads one speed setting and logs the complaint about its value, if there is one.
    /// </summary>
    private static KindSpeed ReadKind(string key, float value, Action<string> log)
    {
        // The complaint is null when the value needs no warning, and in that case nothing is
        // logged.
        KindSpeed kind = KindSpeed.From(value);
        string? complaint = KindSpeeds.Complaint(key, kind);
        if (complaint is not null) log(complaint);
        return kind;
    }

    private static string Describe(SpeedSettings settings)
    {
        // Picks the speed that the most groups share. For example, groups at 1, 1 and 2 give
        // common = 1. In a tie, the value seen first wins, because GroupBy keeps first-seen order
        // and OrderByDescending is stable. First throws if SpeedByGroup is empty.
        float common = settings.SpeedByGroup.Values.GroupBy(speed => speed).OrderByDescending(group => group.Count()).First().Key;
        // Continuing the example, only the group at 2 is listed, as its label followed by "x2".
        List<string> exceptions = settings.SpeedByGroup
            .Where(pair => pair.Value != common)
            .Select(pair => $"{ActionGroups.Label(pair.Key)} x{pair.Value:0.##}")
            .ToList();
        // When every group has the common speed, no ", except" clause is added.
        string described = exceptions.Count == 0 ? "" : ", except " + string.Join(", ", exceptions);
        return $"most actions x{common:0.##}{described}, {settings.Overrides.Count} overrides, " +
            $"full benefits {(settings.FullBenefits ? "on" : "off")}";
    }

    private sealed record ActionEntries(ActionSettings Speeds, ConfigEntry<bool> FullBenefits, ConfigEntry<string> Overrides)
    {
        /// <summary>
        /// The per-group speed entries come first, then FullBenefits and Overrides. This is the
        /// list the first watcher observes.
        /// </summary>
        public IEnumerable<ConfigEntryBase> All => Speeds.All.Append(FullBenefits).Append(Overrides);
    }

    private sealed record WalkEntries(ConfigEntry<float> Player, ConfigEntry<float> Robot, ConfigEntry<float> Survivor);

    private sealed record WorkEntries(ConfigEntry<float> Player, ConfigEntry<float> Robot, ConfigEntry<float> Survivor)
    {
        /// <summary>
        /// A fresh array is built on each access, in the order player, robot, survivor.
        /// </summary>
        public IEnumerable<ConfigEntryBase> All => new ConfigEntryBase[] { Player, Robot, Survivor };
    }
}
