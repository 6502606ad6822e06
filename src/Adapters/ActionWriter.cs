/*
 * Reads the game's action table over several frames, prices every action, writes the planned
 * durations back into the live table and hands the listing to a pool thread. Sweep stamps the
 * table and language map and asks the watch whether a write is needed; if so it starts a sliced
 * pass over ReadSteps, which Continue advances each frame within its time budget. When the pass
 * ends, Finish prices the rows, plans again only when new ids appear, writes durations, queues the
 * listing and records the stamp with the watch. Use empties the plan, so the next finished pass
 * plans from scratch. The listing fields are shared with the writing thread only under _listLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ActionSpeed.Core;
using GameCore.HotUpdate;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

namespace ActionSpeed.Adapters;

/// The game's action table, from reading it in slices through to writing
/// the listing.
///
/// This is the only place that reads the table, planning what should be
/// written stays pure. The read alone is too long for one frame, so it is
/// spread over frames; what is found is applied at once, and the listing
/// goes to its own thread behind that.
internal sealed class ActionWriter
{
    private const string ListHeader = "id | name | setting | game clock -> with this mod | why";

    /// How much of each frame a pass may use, so the game never freezes.
    private const double SliceMilliseconds = 2d;

    /// <summary>
    /// Stopwatch ticks in one slice; with a frequency of 10,000,000 ticks per second, 2 *
    /// 10,000,000 / 1000 gives 20,000 ticks.
    /// </summary>
    private static readonly long SliceTicks =
        (long)(SliceMilliseconds * Stopwatch.Frequency / 1000d);

    private readonly ActionNames _names;
    /// <summary>
    /// The game's own duration per id, captured the first time the id is read and never cleared,
    /// not even by Use, so later passes price from the game's value and not from one already
    /// written.
    /// </summary>
    private readonly Dictionary<int, float> _gameDuring;
    private readonly string _listPath;
    private readonly Action<string> _log;
    private readonly Action<IReadOnlyDictionary<int, float>> _publishClocks;
    private readonly Action<IReadOnlySet<int>> _publishSearches;
    private readonly Func<int, float> _durationOf;
    private readonly Func<bool> _isSliceSpent;
    /// <summary>
    /// The delegates are made once in the constructor, so each pass and each queued listing reuse
    /// the same instances.
    /// </summary>
    private readonly WaitCallback _writeLists;

    private SpeedSettings? _settings;
    /// <summary>
    /// Decides in Plan whether searches are published or an empty set is.
    /// </summary>
    private bool _isReopenFree;

    /// The table being checked, held only while the check runs.
    private Il2CppCollections.Dictionary<int, Config_Action>? _sweepTable;
    private Dictionary<int, float> _planned = new();
    private TableWatch _watch = new();

    /// What is read so far and what keeps the next frames going.
    private List<ReadAction> _read = new();
    private SlicedJob? _build;
    private TableStamp _buildStamp;
    private SpeedSettings? _buildSettings;
    /// <summary>
    /// Set at the start of each Continue and checked by IsSliceSpent.
    /// </summary>
    private long _sliceEndsAt;

    /// What the listing last showed, and what is waiting to be written.
    private (long Pointer, int Count)? _listedLanguage;
    private readonly object _listLock = new();
    /// <summary>
    /// Only the latest reading waits here; an earlier one not yet taken by the writer is replaced.
    /// </summary>
    private List<(ActionRow Row, ActionDecision Decision)>? _pendingList;
    private bool _isListWriting;
    private string? _listFailure;

    public ActionWriter(
        string listPath,
        Action<string> log,
        Action<IReadOnlyDictionary<int, float>> publishClocks,
        Action<IReadOnlySet<int>> publishSearches)
    {
        _names = new ActionNames(LocalText);
        _gameDuring = new Dictionary<int, float>();
        _listPath = listPath;
        _log = log;
        _publishClocks = publishClocks;
        _publishSearches = publishSearches;
        _durationOf = DurationOf;
        _isSliceSpent = IsSliceSpent;
        _writeLists = _ => WriteLists();
    }

    /// Whether the table is being read over several frames.
    public bool IsBuilding => _build is not null;

    /// What the user's settings and the free second search mean to the actions.
    public void Use(SpeedSettings settings, bool isReopenFree)
    {
        _settings = settings;
        _isReopenFree = isReopenFree;

        // Nothing of ours remains, so nothing is left to read: the next
        // writing begins from what the game provides.
        _planned = new Dictionary<int, float>();
        _watch.Forget();
        // Dropping the pass means it never finishes with the old settings; a later Sweep starts a
        // new one.
        _build = null;
    }

    /// Starts reading the actions when the table changed since the last
    /// writing.
    ///
    /// Every action is listed, changed or not, so what it is doing can be
    /// read off straight away.
    public void Sweep()
    {
        ReportListFailure();

        // Nothing is started while no settings are known, the game has no
        // config manager yet, or a pass is still in progress.
        if (_settings is not { } settings ||
            (BaseSingleton<ConfigManager>.IsInstanceCreated ? BaseSingleton<ConfigManager>.Instance : null) is not { } config ||
            _build is not null)
        {
            return;
        }

        Il2CppCollections.Dictionary<int, Config_Action>? actions = config._Config_Action_Dict;

        // Empty until the game has loaded its configs.
        if (actions is null || actions.Count == 0)
        {
            return;
        }

        // When the language map is missing, its address and count enter the stamp as 0.
        Il2CppCollections.Dictionary<string, string>? languages = config._customCache_k__BackingField?._LanguageMap_k__BackingField;

        // The native addresses and counts of both dictionaries are what Finish and the watch
        // compare with earlier passes.
        TableStamp stamp = new(
            actions.Pointer.ToInt64(),
            actions.Count,
            languages?.Pointer.ToInt64() ?? 0,
            languages?.Count ?? 0);

        // Held only while the watch reads the current durations back.
        _sweepTable = actions;
        try
        {
            // NeedsWrite reads live durations through DurationOf, and the finally clears the table
            // even when it throws, so DurationOf returns -1 outside this check.
            if (!_watch.NeedsWrite(stamp, _durationOf))
            {
                return;
            }
        }
        finally
        {
            _sweepTable = null;
        }

        // The settings and stamp are captured with the pass, so Finish uses the ones current when
        // reading began.
        _read = new List<ReadAction>(actions.Count);
        _buildStamp = stamp;
        _buildSettings = settings;
        _build = new SlicedJob(ReadSteps(actions, config, _read));
        // Called once straight away, so the first slice runs in the same frame as the sweep.
        Continue();
    }

    /// Reads for the rest of a slice, and applies once every action has
    /// been read.
    ///
    /// Every action is always read before any is applied, so the writing
    /// never works from a half-read table.
    public void Continue()
    {
        SlicedJob? build = _build;
        if (build is null)
        {
            return;
        }

        // Each call gets its own budget, counted from now.
        _sliceEndsAt = Stopwatch.GetTimestamp() + SliceTicks;
        bool wasFinished;
        try
        {
            wasFinished = build.Advance(_isSliceSpent);
        }
        catch (Exception)
        {
            // The pass is dropped so a later Sweep can start over; the exception still propagates
            // to the caller.
            _build = null;
            throw;
        }

        if (!wasFinished)
        {
            return;
        }

        _build = null;
        // _buildSettings was set together with _build, so it is not null here.
        Finish(_read, _buildStamp, _buildSettings!);
        _read = new List<ReadAction>();
    }

    private bool IsSliceSpent() => Stopwatch.GetTimestamp() >= _sliceEndsAt;

    /// How long an action lasts now, for checking the writings are still
    /// ours. Negative when it no longer exists.
    ///
    /// Valid only while <see cref="_sweepTable"/> is held.
    private float DurationOf(int id)
        => _sweepTable is not null && _sweepTable.TryGetValue(id, out Config_Action? action)
            && action is not null
            ? action._During_k__BackingField
            : -1f;

    /// Reads each action, one step per action.
    private IEnumerable<bool> ReadSteps(
        Il2CppCollections.Dictionary<int, Config_Action> actions,
        ConfigManager config,
        List<ReadAction> read)
    {
        // Copied into a managed list once, so the steps walk a list that
        // does not change under them.
        List<Config_Action> rows = new(actions.Count);
        // Null entries are skipped, so they are neither listed nor written.
        foreach (Config_Action? action in actions.Values)
        {
            if (action is not null)
            {
                rows.Add(action);
            }
        }

        // Looked up once per pass instead of once per row.
        Il2CppCollections.Dictionary<int, Config_Effect>? effects = config._Config_Effect_Dict;
        Il2CppCollections.Dictionary<int, Config_Item>? items = config._Config_Item_Dict;

        // This first step covers the copy and the lookups, before any row is read.
        yield return true;
        foreach (Config_Action action in rows)
        {
            read.Add(ReadRow(action, effects, items));
            yield return true;
        }
    }

    /// Prices what was read and writes it, all at once.
    ///
    /// The listing's lines are built on the writing thread from the row and
    /// the price beside it.
    private void Finish(List<ReadAction> read, TableStamp stamp, SpeedSettings settings)
    {
        // True on the first pass, after Use empties the plan, or when the table gained ids; with
        // 10 ids planned and id 11 appearing, the whole table is planned again.
        bool isTableNew = read.Any(action => !_planned.ContainsKey(action.Row.Id));
        bool isLanguageNew =
            _listedLanguage is not { } listed
            || listed.Pointer != stamp.Language
            || listed.Count != stamp.LanguageCount;

        // Priced once and shared by the plan and the listing.
        List<(ActionRow Row, ActionDecision Decision)>? decided = null;
        // When neither holds, decided stays null and Write reapplies the existing plan without
        // pricing anything.
        if (isTableNew || isLanguageNew)
        {
            decided = read.Select(
                action => (action.Row, ActionSpeeds.Decide(action.Row, settings))).ToList();
        }

        if (isTableNew)
        {
            Plan(read, decided!);
        }

        // Count runs Write on every row, so this both writes and counts; writes without a new
        // table mean the live values drifted from the plan.
        int written = read.Count(Write);
        if (written > 0 && !isTableNew)
        {
            // Not spam: this one means the game lost its own values.
            _log($"the game reloaded its action table, {written} durations written again");
        }

        if (decided is not null)
        {
            QueueList(decided);
            _listedLanguage = (stamp.Language, stamp.LanguageCount);
        }

        // The watch keeps the stamp, the plan and the game's durations for the next NeedsWrite.
        _watch.Written(stamp, _planned, _gameDuring);
    }

    /// What every action now lasts, and the two tables the patches read
    /// back. Only when the table holds actions not planned yet.
    private void Plan(List<ReadAction> read, List<(ActionRow Row, ActionDecision Decision)> decided)
    {
        // Counts decisions whose Lasts differs from the game's duration, while the plan itself
        // stores During.
        int changed = decided.Count(pair => pair.Decision.Lasts != pair.Row.GameDuring);
        // True only when nothing was planned before, which chooses between the two log messages.
        bool isFirstPlan = _planned.Count == 0;
        _planned = decided.ToDictionary(pair => pair.Row.Id, pair => pair.Decision.During);

        // Only the actions whose clock is not the game's own.
        _publishClocks(decided
            .Where(pair => pair.Decision.Clock != 1)
            .ToDictionary(pair => pair.Row.Id, pair => pair.Decision.Clock));

        // Searches are only published while reopening is free.
        _publishSearches(_isReopenFree
            ? read.Where(action => EffectClock.IsSearch(action.EffectId, action.Row.GameDuring))
                .Select(action => action.Row.Id)
                .ToHashSet()
            : new HashSet<int>());

        _log(isFirstPlan
            ? $"{changed} of {read.Count} actions changed, every action is listed in {Path.GetFileName(_listPath)}"
            : $"the game's action table gained actions, {changed} of {read.Count} now changed");
    }

    /// Reads one action into a row, with its item and the name of its
    /// effect. <paramref name="effects"/> and <paramref name="items"/> are
    /// looked up once per pass in <see cref="ReadSteps"/>.
    private ReadAction ReadRow(
        Config_Action action,
        Il2CppCollections.Dictionary<int, Config_Effect>? effects,
        Il2CppCollections.Dictionary<int, Config_Item>? items)
    {
        int id = action.ID;

        // Only the first sighting counts: if the game had 10 and this mod wrote 5, a later pass
        // reads 5 but prices from the stored 10, so the multiplier never compounds.
        if (!_gameDuring.TryGetValue(id, out float _))
        {
            // The game's value, the one the multiplier is applied to, until
            // this mod has written its own.
            _gameDuring[id] = action.During;
        }

        int effectId = action.EffectConfigID;

        // An item's action reuses the item id shifted by 1e8.
        Config_Item? item = id <= ActionGroups.ItemActionBase || items is null || !items.TryGetValue(id - ActionGroups.ItemActionBase, out Config_Item? found)
            ? null
            : found;

        // The effect name is empty when the dictionary, its entry or the entry's name is missing.
        string effect = effects is not null && effects.TryGetValue(effectId, out Config_Effect? configuredEffect)
            && configuredEffect is not null
            ? configuredEffect.ConfigName ?? ""
            : "";

        // Category and SubCategory come from the matching item or are 0; id 100,000,123 takes item
        // 123's, id 5 takes 0.
        ActionRow row = new(
            id,
            _names.Name(action.Name ?? ""),
            Type: action.ActionType,
            GameDuring: _gameDuring[id],
            IsReading: ActionSpeeds.IsReading(action.ShowConfigID, action.FmodPath),
            Effect: effect,
            ItemCategory: item?.Category ?? 0,
            ItemSubCategory: item?.SubCategory ?? 0);
        return new ReadAction(action, row, effectId);
    }

    private bool Write(ReadAction read)
    {
        // Unplanned ids and rows already holding the planned value are skipped, so only real
        // changes are counted.
        if (!_planned.TryGetValue(read.Row.Id, out float during) || read.Action._During_k__BackingField == during)
        {
            return false;
        }

        read.Action._During_k__BackingField = during;
        return true;
    }

    /// Takes over the listing's writing when it is not already running, so
    /// two different readings are never written over each other out of
    /// order.
    private void QueueList(List<(ActionRow Row, ActionDecision Decision)> decided)
    {
        // The flag is set under the same lock that TakePendingList clears it under, so at most one
        // writer runs and a reading queued while it runs is picked up by its loop.
        lock (_listLock)
        {
            _pendingList = decided;
            if (_isListWriting)
            {
                return;
            }

            _isListWriting = true;
        }

        _ = ThreadPool.QueueUserWorkItem(_writeLists);
    }

    /// Writes every reading queued since the last one, then returns.
    private void WriteLists()
    {
        // Loops until nothing is pending; because the flag is cleared under the lock when the
        // queue is found empty, a reading queued after that starts a new writer instead of being
        // lost.
        while (true)
        {
            List<(ActionRow Row, ActionDecision Decision)>? decided = TakePendingList();
            if (decided is null)
            {
                return;
            }

            try
            {
                File.WriteAllLines(
                    _listPath,
                    new[] { ListHeader }
                        .Concat(decided.Select(
                            pair => ActionSpeeds.Describe(pair.Row, pair.Decision))));
            }
            catch (Exception caught)
            {
                // Reported on the game's own thread, which is where the
                // rest of the log comes from.
                lock (_listLock)
                {
                    // Only the latest message is kept; the next Sweep logs and clears it.
                    _listFailure = caught.Message;
                }
            }
        }
    }

    private List<(ActionRow Row, ActionDecision Decision)>? TakePendingList()
    {
        lock (_listLock)
        {
            List<(ActionRow, ActionDecision)>? decided = _pendingList;
            _pendingList = null;
            if (decided is null)
            {
                _isListWriting = false;
            }

            return decided;
        }
    }

    /// <summary>
    /// Runs at the start of every Sweep, even when nothing else is started.
    /// </summary>
    private void ReportListFailure()
    {
        string? failure;
        lock (_listLock)
        {
            failure = _listFailure;
            _listFailure = null;
        }

        if (failure is not null)
        {
            // Not spam: the listing is missing until it is fixed.
            _log($"could not write {Path.GetFileName(_listPath)}: {failure}");
        }
    }

    /// The text of a key, or nothing when the game's lookup fails.
    private static string? LocalText(string key)
    {
        try
        {
            return ConstantTextTools.GetLocalText(key);
        }
        catch (Exception)
        {
            // There is no text for it.
            return null;
        }
    }

    /// <summary>
    /// Keeps the live entry for Write, the row for pricing and the effect id for the search check.
    /// </summary>
    private readonly record struct ReadAction(Config_Action Action, ActionRow Row, int EffectId);
}
