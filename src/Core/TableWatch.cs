/*
 * Records each write of the action table. Written stores the stamp and a few changed ids with
 * their written durations. NeedsWrite checks both against the live table, so a stamp change, a
 * Forget, or a drifted canary calls for another write.
 */
namespace ActionSpeed.Core;

/// <summary>Identifies the state of the game's action and language tables.</summary>
public readonly record struct TableStamp(long Actions, int ActionCount, long Language, int LanguageCount);

/// <summary>Whether the action table needs writing again, judged by its stamp and a few canary durations.</summary>
public sealed class TableWatch
{
    public const int CanaryCount = 8;

    private TableStamp? _written;
    private int[] _canaryIds = [];
    private float[] _canaryDurations = [];

    /// <summary>Takes the writing back, so the next check writes again whatever the stamp says.</summary>
    public void Forget() => _written = null;

    /// <summary>Whether the stamp changed since the last write or a canary no longer holds the written value.</summary>
    public bool NeedsWrite(TableStamp now, Func<int, float> durationOf)
    {
        // Before any write, or after Forget, _written is null and never equals a stamp, so this
        // returns true.
        if (_written != now) return true;
        for (var i = 0; i < _canaryIds.Length; i++)
            if (durationOf(_canaryIds[i]) != _canaryDurations[i]) return true;   // exact: these ARE our values
        return false;
    }

    public void Written(TableStamp stamp, IReadOnlyDictionary<int, float> planned, IReadOnlyDictionary<int, float> gameDuring)
    {
        // Only ids whose planned duration differs from the game's value are kept, since an
        // unchanged id could not show the game reverting it.
        var changed = planned.Where(pair => gameDuring.TryGetValue(pair.Key, out var during) && during != pair.Value)
                             .Select(pair => pair.Key);
        _canaryIds = PickCanaries(changed).ToArray();
        _canaryDurations = _canaryIds.Select(id => planned[id]).ToArray();
        _written = stamp;
    }

    /// <summary>Ids spread evenly across the changed ones, not just those at the front.</summary>
    public static IReadOnlyList<int> PickCanaries(IEnumerable<int> changedIds)
    {
        var ids = changedIds.OrderBy(id => id).ToList();
        if (ids.Count <= CanaryCount) return ids;
        // Example: 20 changed ids give indices i*19/7 = 0, 2, 5, 8, 10, 13, 16, 19, so the first
        // and last ids are always kept.
        return Enumerable.Range(0, CanaryCount).Select(i => ids[i * (ids.Count - 1) / (CanaryCount - 1)]).ToList();
    }
}
