/*
 * Works out clock multipliers for running action effects and how long the crafting bar shows.
 * EffectClock holds three published tables: clock per action, search actions and work speeds.
 * After each publish, Settle recomputes a flag that returns 1 at once when nothing is configured.
 * ClockOf derives an effect's clock through ClockOfAction and caches it by effect id in a
 * two-generation ClockMemo, which ForgetEnded ages, and StepOf turns that clock into a capped
 * frame step. CraftBar pairs Starting, Started and Shown calls so the bar shown after a start
 * matches the shortened time.
 */
using System;
using System.Collections.Generic;

namespace ActionSpeed.Core;

/// <summary>
/// Who an effect or a bar belongs to, as the clock asks it.
/// </summary>
public interface IEffectOwner
{
    bool IsOwnersTargetSearched();

    Character Owner();
}

/// <summary>
/// An effect the game is stepping, read as the clock needs it.
/// </summary>
public interface IRunningEffect : IEffectOwner
{
    bool IsActionEffect { get; }

    float FullLife { get; }

    float LifeLeft { get; }

    long EffectId { get; }

    long WorldId { get; }

    int? OwnersActionId();

    int TimeScale();
}

/// <summary>
/// Two-generation cache: an entry that is neither recalled nor remembered between two Age calls is
/// dropped.
/// </summary>
public sealed class ClockMemo
{

    private Dictionary<long, float> _recent = [];

    private Dictionary<long, float> _older = [];


    /// <summary>
    /// A fresh effect, with its full life left, always misses so that a reused id gets a newly
    /// computed clock. A hit in the older generation is copied back into the recent one.
    /// </summary>
    public bool TryRecall(long effectId, bool isFresh, out float clock)
    {
        clock = 1f;
        if (isFresh) return false;
        if (_recent.TryGetValue(effectId, out clock)) return true;
        if (!_older.TryGetValue(effectId, out clock)) { clock = 1f; return false; }
        _recent[effectId] = clock;
        return true;
    }

    public void Remember(long effectId, float clock) => _recent[effectId] = clock;

    public void Age()
    {
        (_recent, _older) = (_older, _recent);
        _recent.Clear();
    }

    public void Clear()
    {
        _recent.Clear();
        _older.Clear();
    }
}

/// <summary>
/// Started stores (game, shortened) seconds only when no Shown call came during the start. Shown
/// uses that record once: with game 120 and shortened 60, a shown 120 becomes 60.
/// </summary>
public sealed class CraftBar(KindSpeed speed)
{

    public void Starting(long benchId)
    {
        _starting = benchId;
        _isShownWhileStarting = false;
    }

    public void Started(long benchId, float gameSeconds, float? shortenedSeconds)
    {
        // Any stale record for the bench is dropped first, so a skipped store cannot leave an old
        // ratio behind.
        _started.Remove(benchId);
        if (_starting == benchId && !_isShownWhileStarting && shortenedSeconds is { } shortened)
        {
            _started[benchId] = (gameSeconds, shortened);
        }
        _starting = null;
    }

    public void StartEnded() => _starting = null;

    public float Shown(long benchId, float seconds)
    {
        if (seconds <= 0)
        {
            return seconds;
        }
        if (_starting == benchId)
        {
            _isShownWhileStarting = true;
            return KindSpeeds.ScaleSeconds(seconds, speed);
        }
        if (!_started.Remove(benchId, out var started) || started.Game <= 0)
        {
            return seconds;
        }
        return seconds * started.Bar / started.Game;
    }

    private readonly Dictionary<long, (float Game, float Bar)> _started = [];

    private long? _starting;

    private bool _isShownWhileStarting;
}

public sealed class EffectClock
{

    public const float ShortestPayoutGameSeconds = 360;

    /// <summary>
    /// Clock returned for a search action whose target is already searched.
    /// </summary>
    public const float Instant = 10_000;

    public const int OpenBagEffect = 7;

    private readonly ClockMemo _memo = new();

    /// <summary>
    /// When the world id changes, the memo is cleared.
    /// </summary>
    private long _worldId;

    private IReadOnlyDictionary<int, float> _clockByAction = new Dictionary<int, float>();

    private IReadOnlySet<int> _searchActions = new HashSet<int>();

    private CharacterSpeeds _workSpeeds = new(1f, 1f, 1f);

    private bool _isGameClockOnly = true;



    public void Publish(IReadOnlyDictionary<int, float> clockByAction)
    {
        _clockByAction = clockByAction;
        Settle();
    }

    public static bool IsSearch(int effectId, float gameDuring) =>
        effectId == OpenBagEffect && gameDuring > 0;

    public void PublishSearches(IReadOnlySet<int> searchActions)
    {
        _searchActions = searchActions;
        Settle();
    }

    public void PublishWorkSpeeds(CharacterSpeeds workSpeeds)
    {
        _workSpeeds = workSpeeds;
        Settle();
    }

    private void Settle() =>
        _isGameClockOnly = _clockByAction.Count == 0 && _searchActions.Count == 0 && _workSpeeds.IsGamePace;

    public void ForgetEnded() => _memo.Age();

    /// <summary>
    /// Returns 1 without using the memo when only the game's clock applies, the effect is not an
    /// action effect, or its FullLife is not positive.
    /// </summary>
    public float ClockOf<TEffect>(TEffect effect) where TEffect : IRunningEffect
    {
        if (_isGameClockOnly || !effect.IsActionEffect)
        {
            return 1f;
        }
        if (effect.FullLife <= 0)
        {
            return 1f;
        }
        ForgetEarlierGame(effect.WorldId);
        long effectId = effect.EffectId;
        bool isFresh = effect.LifeLeft == effect.FullLife;
        if (_memo.TryRecall(effectId, isFresh, out float clock))
        {
            return clock;
        }
        clock = ClockOfAction(effect.OwnersActionId(), effect);
        _memo.Remember(effectId, clock);
        return clock;
    }



    /// <summary>
    /// A zero step returns at once and leaves clock at 1 without working it out.
    /// </summary>
    public float StepOf<TEffect>(TEffect effect, float gameStep, out float clock) where TEffect : IRunningEffect
    {
        clock = 1f;
        if (gameStep == 0)
        {
            return gameStep;
        }
        clock = ClockOf(effect);
        return clock == 1f ? gameStep : Step(gameStep, clock, LongestStep(effect.TimeScale()), effect.LifeLeft);
    }

    private void ForgetEarlierGame(long worldId)
    {
        if (worldId == _worldId)
        {
            return;
        }
        _worldId = worldId;
        _memo.Clear();
    }

    /// <summary>
    /// Clocks at or below 1 scale the step directly. Faster ones are capped by longestStep and
    /// lifeLeft but never fall below gameStep. Example: step 1, clock 10, longestStep 6, lifeLeft 4
    /// gives 4, and with lifeLeft 0.5 it gives 1.
    /// </summary>
    public static float Step(float gameStep, float clock, float longestStep, float lifeLeft)
    {
        float atSpeed = gameStep * clock;
        if (atSpeed <= gameStep)
        {
            return atSpeed;
        }
        float maximum = Math.Min(longestStep > 0 ? longestStep : float.PositiveInfinity, lifeLeft);
        return Math.Max(gameStep, Math.Min(atSpeed, maximum));
    }

    /// <summary>
    /// A zero, negative or non-finite clock leaves the duration unchanged; otherwise 600 at clock 2
    /// gives 300.
    /// </summary>
    public static float BarSeconds(float during, float clock) =>
        clock <= 0 || float.IsNaN(clock) || float.IsInfinity(clock) ? during : during / clock;

    /// <summary>
    /// Example: a timeScale of 60 caps one step at 6 game seconds; a non-positive scale means no
    /// cap.
    /// </summary>
    public static float LongestStep(int timeScale) =>
        timeScale <= 0 ? float.PositiveInfinity : ShortestPayoutGameSeconds / timeScale;

    public float ClockOfAction<TOwner>(int? actionId, TOwner owner) where TOwner : IEffectOwner
    {
        if (actionId is not { } id)
        {
            return 1f;
        }
        if (_searchActions.Contains(id) && owner.IsOwnersTargetSearched())
        {
            return Instant;
        }
        float actionClock = _clockByAction.TryGetValue(id, out float configured) ? configured : 1f;
        // The configured action clock, 1 if absent, is multiplied by the walking factor only when
        // work speeds differ from the game's pace.
        return _workSpeeds.IsGamePace ? actionClock : actionClock * Walking.SpeedFor(owner.Owner(), _workSpeeds);
    }
}
