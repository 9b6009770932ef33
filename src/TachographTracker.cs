/*
 * Turns a stream of game telemetry snapshots into driving, availability and break seconds per
 * Berlin calendar day, each scaled by a per-activity time factor, and tracks the 4.5-hour driving
 * allowance through full or split breaks. Update is the main entry point: it credits the time
 * since the last call to the previous activity, derives the new activity from speed, engine state
 * and an optional manual choice, then opens or closes break periods. Elapsed intervals pass
 * through AdvanceAcrossDutyDates, which cuts them at each Berlin midnight so that
 * ResetForNewDutyDate can archive the finished day before the rest is credited. All state lives in
 * fields that Save writes to a JSON file and that Load restores in the constructor. The first
 * Update then settles the offline gap through RecoverElapsedTime.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quasarel.Telemetry.Agent;

/// <summary>
/// Tacho-ähnliche Zeiterfassung für Euro Truck Simulator 2 und American Truck Simulator.
/// Das Spiel liefert keine Pausen-, Ruhezeit- oder Lenkzeitdaten. Diese Komponente
/// leitet deshalb die Tätigkeiten aus den exportierten Spielvariablen
/// Fahrzeugbewegung und Motor ab.
///
/// Im Stand kann genau eine Tätigkeit manuell gewählt werden: Verfügbarkeit
/// oder Pause. Bewegung des Fahrzeugs liefert die Fahrtätigkeit.
/// </summary>
internal sealed class TachographTracker
{
    /// <summary>
    /// AdvanceTo drops gaps longer than this entirely rather than crediting part of them; Update
    /// then still moves _lastUpdatedUtc forward to now.
    /// </summary>
    private static readonly TimeSpan MaximumRecoveryPeriod = TimeSpan.FromHours(48);
    /// <summary>
    /// Minimum wall-clock gap between the periodic saves in Update; activity changes and the public
    /// setters save at once regardless of this interval.
    /// </summary>
    private static readonly TimeSpan PersistInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Scaled driving seconds allowed before a qualifying break; Status reports the remainder
    /// clamped at zero.
    /// </summary>
    private static readonly double DrivingBreakLimitSeconds = TimeSpan.FromHours(4.5).TotalSeconds;
    private static readonly double FullBreakSeconds = TimeSpan.FromMinutes(45).TotalSeconds;
    /// <summary>
    /// A break adds to split-break progress only once the current break reaches 15 scaled minutes;
    /// shorter stops add nothing.
    /// </summary>
    private static readonly double MinimumSplitBreakSeconds = TimeSpan.FromMinutes(15).TotalSeconds;
    /// <summary>
    /// A day whose driving exceeds this counts as an extended driving day; once two such days exist
    /// earlier in the week, the daily limit falls back from 10 to 9 hours.
    /// </summary>
    private static readonly double StandardDailyDrivingLimitSeconds = TimeSpan.FromHours(9).TotalSeconds;
    private static readonly double ExtendedDailyDrivingLimitSeconds = TimeSpan.FromHours(10).TotalSeconds;
    /// <summary>
    /// Duty dates and midnight boundaries are computed in this zone, so day rollovers follow local
    /// German midnight, including daylight-saving shifts.
    /// </summary>
    private static readonly TimeZoneInfo BerlinTimeZone = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
    /// <summary>
    /// The string enum converter writes activities by name, and the output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true
    };
    private readonly string _path;
    /// <summary>
    /// Archived days, at most one per duty date, capped at 365 by ResetForNewDutyDate.
    /// </summary>
    private readonly List<TachographDayRecord> _completedDays = new();
    /// <summary>
    /// Finished break segments of the current duty date, capped at 100; copied into the day record
    /// whenever it is saved, synced or archived.
    /// </summary>
    private readonly List<TachographBreakEvent> _currentDayBreakEvents = new();
    private TachographDayRecord _currentDay;
    /// <summary>
    /// Effective activity, including any manual stationary choice.
    /// </summary>
    private TachographActivity _activity = TachographActivity.Break;
    /// <summary>
    /// Activity implied by telemetry alone; SetManualStationaryActivity falls back to it when the
    /// manual choice is cleared.
    /// </summary>
    private TachographActivity _automaticActivity = TachographActivity.Break;
    private TachographTimeFactors _timeFactors = TachographTimeFactors.Default;
    /// <summary>
    /// Instant up to which elapsed time has been credited; the default value means nothing has been
    /// credited yet, and AdvanceTo skips.
    /// </summary>
    private DateTimeOffset _lastUpdatedUtc;
    private DateTimeOffset _activitySinceUtc;
    private DateTimeOffset _lastPersistedUtc;
    /// <summary>
    /// Null means the stationary activity follows the engine state.
    /// </summary>
    private TachographActivity? _manualStationaryActivity;
    private bool _isFirstUpdate = true;
    private string? _gameId;
    /// <summary>
    /// Start of the open break event segment; null while no segment is open.
    /// </summary>
    private DateTimeOffset? _currentBreakStartedUtc;
    /// <summary>
    /// Scaled seconds of the whole current break, kept across midnight splits; this value drives
    /// split-break progress.
    /// </summary>
    private double _currentBreakSystemSeconds;
    /// <summary>
    /// Scaled seconds of the current event segment only; reset at each midnight split.
    /// </summary>
    private double _currentBreakEventSystemSeconds;
    /// <summary>
    /// Snapshot of driving-since-break taken when the break began, written into each of its events.
    /// </summary>
    private double _currentBreakDrivingBeforeSeconds;
    /// <summary>
    /// Break still required when this break began, e.g. 1800 after a 15-minute first part.
    /// </summary>
    private double _currentBreakRequiredSeconds;
    /// <summary>
    /// Scaled driving since the last completed 45-minute requirement; carries over across duty
    /// dates.
    /// </summary>
    private double _drivingSinceLastBreakSeconds;
    /// <summary>
    /// Qualifying break seconds gathered toward 45 minutes across split parts, kept between 0 and
    /// FullBreakSeconds.
    /// </summary>
    private double _splitBreakProgressSeconds;
    private bool _firstSplitBreakTaken;
    private bool _currentBreakIsSecondPart;
    /// <summary>
    /// True while the last Update saw a compatible game; AdvanceTo credits time only in that state.
    /// </summary>
    private bool _gameSessionActive;

    /// <summary>
    /// Starts a blank day for the current Berlin date, so state stays usable if Load returns early
    /// on a missing or rejected file. If the loaded state is a break with no stored start, the
    /// break is taken to begin at the activity's start time.
    /// </summary>
    public TachographTracker()
    {
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ClientIdentity.AppDataDirectoryName,
            "Tachograph.json");
        _currentDay = NewDay(GetDutyDate(DateTimeOffset.UtcNow));
        Load();
        _currentBreakStartedUtc ??= _activity == TachographActivity.Break ? _activitySinceUtc : null;
    }

    /// <summary>
    /// Manual selection is reported as possible only during an active session while stopped.
    /// Remaining break is 45 minutes minus split progress; e.g. 900 seconds of progress leaves
    /// 1800.
    /// </summary>
    public TachographStatus Status =>
        new(
            _activity,
            _gameId,
            _activitySinceUtc,
            _currentDay,
            _timeFactors,
            _manualStationaryActivity,
            _gameSessionActive && _activity is TachographActivity.Availability or TachographActivity.Break,
            _drivingSinceLastBreakSeconds,
            _currentBreakSystemSeconds,
            Math.Max(0, DrivingBreakLimitSeconds - _drivingSinceLastBreakSeconds),
            Math.Max(0, FullBreakSeconds - _splitBreakProgressSeconds),
            GetDailyDrivingLimitSeconds(),
            GetExtendedDrivingDaysThisWeek());

    /// <summary>
    /// Returns up to the 30 latest archived days plus a copy of the current day stamped with now.
    /// While a break runs, that copy is replaced by one that also carries a live event for the open
    /// segment, so callers see it before CloseBreakPeriod records it.
    /// </summary>
    public IReadOnlyList<TachographDayRecord> GetSyncRecords()
    {
        var now = DateTimeOffset.UtcNow;
        var days = _completedDays
            .TakeLast(30)
            .Append(_currentDay with
            {
                UpdatedAtUtc = now,
                BreakEvents = _currentDayBreakEvents.ToArray(),
                DrivingSinceLastBreakSeconds = _drivingSinceLastBreakSeconds,
                FirstSplitBreakTaken = _firstSplitBreakTaken
            });

        if (_activity == TachographActivity.Break && _currentBreakStartedUtc is { } breakStarted && now > breakStarted)
        {
            // AddDuration credits time only on Update, so the wall time since then is scaled here;
            // e.g. 600 stored seconds plus 30 wall seconds at factor 2 gives 660.
            var liveEvent = new TachographBreakEvent(
                breakStarted,
                now,
                _currentBreakEventSystemSeconds
                    + Math.Max(0, (now - _lastUpdatedUtc).TotalSeconds)
                        * _timeFactors.BreakFactor,
                _currentBreakDrivingBeforeSeconds,
                _currentBreakRequiredSeconds,
                _currentBreakIsSecondPart);

            // SkipLast drops the current-day copy appended above; TakeLast keeps the 100-event cap
            // that CloseBreakPeriod also applies.
            days = days.SkipLast(1).Append(
                    _currentDay with
                    {
                        UpdatedAtUtc = now,
                        BreakEvents = _currentDayBreakEvents
                            .Append(liveEvent)
                            .TakeLast(100)
                            .ToArray(),
                        DrivingSinceLastBreakSeconds = _drivingSinceLastBreakSeconds,
                        FirstSplitBreakTaken = _firstSplitBreakTaken
                    });
        }

        return days.ToArray();
    }

    /// <summary>
    /// Time since the last call is credited to the previous activity before the new one is derived,
    /// so a change takes effect from nowUtc.
    /// </summary>
    public void Update(Ets2TelemetrySnapshot? snapshot, DateTimeOffset nowUtc)
    {
        nowUtc = nowUtc.ToUniversalTime();
        // Only game ids 1 and 2 map to a game; any other id, or GameRunning other than 1, yields
        // null and therefore inactivity.
        var game = snapshot is { GameRunning: 1 } s
            ? s.GameId switch { 1 => "ets2", 2 => "ats", _ => null }
            : null;
        // The telemetry protocol version must be exactly 11 for the game to count.
        var hasCompatibleGame = game is not null && snapshot?.ProtocolVersion == Ets2TelemetryReader.ProtocolVersion;

        // The first call after construction settles the offline gap instead of advancing normally.
        // RecoverElapsedTime leaves no session, so the branch below opens one if a game is
        // present.
        if (_isFirstUpdate)
        {
            RecoverElapsedTime(nowUtc);
            _isFirstUpdate = false;
        }
        else
        {
            AdvanceTo(nowUtc);
        }

        // Computed without the manual override so that clearing the manual choice can fall back to
        // the telemetry-derived activity.
        var automaticActivity = GetActivity(snapshot, hasCompatibleGame, null);
        var activity = GetActivity(snapshot, hasCompatibleGame, _manualStationaryActivity);
        // Both session end and session start roll the day over, so a date change that passed while
        // no time was credited is archived before new time arrives.
        if (!hasCompatibleGame && _gameSessionActive)
        {
            _gameSessionActive = false;
            ResetForNewDutyDate(nowUtc);
        }
        else if (hasCompatibleGame && !_gameSessionActive)
        {
            ResetForNewDutyDate(nowUtc);
            _gameSessionActive = true;
        }

        if (hasCompatibleGame && !string.IsNullOrWhiteSpace(snapshot?.TruckPlate))
            _currentDay = _currentDay with { TruckPlate = snapshot.Value.TruckPlate };
        var activityChanged = _activity != activity;
        // End a common trip/rest segment before changing the public breakEvents
        // array.
        if (activityChanged)
        {
            // activityChanged means at most one side is a break, so either the old break is
            // recorded as an event or a new one is opened.
            if (_activity == TachographActivity.Break)
                CloseBreakPeriod(nowUtc);

            if (activity == TachographActivity.Break)
                StartBreakPeriod(nowUtc);
        }

        // A game switch alone also restarts _activitySinceUtc and saves.
        if (activityChanged || _gameId != game)
        {
            _activity = activity;
            _activitySinceUtc = nowUtc;
            _gameId = game;
            Save(nowUtc);
        }

        _automaticActivity = automaticActivity;
        if (nowUtc - _lastPersistedUtc >= PersistInterval)
            Save(nowUtc);

        // Must run last so that the next AdvanceTo starts from this instant.
        _lastUpdatedUtc = nowUtc;
    }

    /// <summary>
    /// Factors from 0.25 to 4.0 scale wall seconds into tachograph seconds. Time up to nowUtc is
    /// credited with the old factors first, so a change affects only later time. Equal factors
    /// return without advancing or saving.
    /// </summary>
    public void SetTimeFactors(double drivingFactor, double workFactor, double breakFactor, DateTimeOffset nowUtc)
    {
        var factors = new TachographTimeFactors(drivingFactor, workFactor, breakFactor);
        if (!AreValidFactors(factors))
            throw new ArgumentOutOfRangeException(nameof(drivingFactor), "Time factors must be between 0.25 and 4.0.");
        if (_timeFactors == factors)
            return;

        nowUtc = nowUtc.ToUniversalTime();
        AdvanceTo(nowUtc);
        ResetForNewDutyDate(nowUtc);
        _timeFactors = factors;
        _lastUpdatedUtc = nowUtc;
        Save(nowUtc);
    }

    public void SetManualStationaryActivity(
        TachographActivity? activity,
        DateTimeOffset nowUtc)
    {
        // Null clears the manual choice; a value needs an active session and a stationary
        // activity.
        if (activity.HasValue && activity is not TachographActivity.Availability and not TachographActivity.Break)
            throw new ArgumentOutOfRangeException(nameof(activity), "Only work/availability and break can be selected manually.");
        if (activity.HasValue && (!_gameSessionActive || _activity is not TachographActivity.Availability and not TachographActivity.Break))
            throw new InvalidOperationException("Manual activity can only be selected while a compatible game is active and the truck is stopped.");

        nowUtc = nowUtc.ToUniversalTime();
        AdvanceTo(nowUtc);
        ResetForNewDutyDate(nowUtc);
        // Clearing the choice restores the activity telemetry last implied.
        var effectiveActivity = activity ?? _automaticActivity;
        if (_activity != effectiveActivity)
        {
            if (_activity == TachographActivity.Break)
                CloseBreakPeriod(nowUtc);

            if (effectiveActivity == TachographActivity.Break)
                StartBreakPeriod(nowUtc);

            _activity = effectiveActivity;
        }

        _manualStationaryActivity = activity;
        // The activity start time restarts even when the effective activity stays the same.
        _activitySinceUtc = nowUtc;
        _lastUpdatedUtc = nowUtc;
        Save(nowUtc);
    }

    /// <summary>
    /// Offline time is credited only for a break that was active with a game at the last save, and
    /// only until the 45-minute requirement would have been met, capped at now. E.g. split progress
    /// 900 and current break 600: 2700 - 900 = 1800 required, 1800 - 600 = 1200 scaled seconds,
    /// which is 600 wall seconds at factor 2.
    /// </summary>
    private void RecoverElapsedTime(DateTimeOffset nowUtc)
    {
        if (_lastUpdatedUtc != default && nowUtc > _lastUpdatedUtc
                && _activity == TachographActivity.Break
                && _gameId is not null)
        {
            // Split progress already holds a break of 15 minutes or more, so the break is measured
            // against what was still required when it began.
            var remainingUntilFullBreak = Math.Max(
                0, _currentBreakRequiredSeconds - _currentBreakSystemSeconds);
            var recoveredEnd = _lastUpdatedUtc.AddSeconds(
                remainingUntilFullBreak / _timeFactors.BreakFactor);
            if (recoveredEnd > nowUtc)
                recoveredEnd = nowUtc;
            if (recoveredEnd > _lastUpdatedUtc)
            {
                // A complete break becomes a finished common rest segment; it
                // is not shown live or as an unfinished 45-minute pause.
                AdvanceAcrossDutyDates(
                    TachographActivity.Break,
                    _lastUpdatedUtc,
                    recoveredEnd);
                _currentDay = _currentDay with { UpdatedAtUtc = recoveredEnd };
            }
        }
        // The open break is closed at the later of the recovered end and the last update, so the
        // event covers the credited offline time and nothing past it.
        if (_activity == TachographActivity.Break
                && _currentBreakStartedUtc is not null)
        {
            var closingTime = _currentDay.UpdatedAtUtc > _lastUpdatedUtc
                ? _currentDay.UpdatedAtUtc
                : _lastUpdatedUtc;
            CloseBreakPeriod(closingTime);
        }

        // The tracker is left inactive with no session; the next Update with a compatible game
        // starts a fresh session.
        _activity = TachographActivity.Inactive;
        _gameId = null;
        _activitySinceUtc = nowUtc;
        _gameSessionActive = false;
        ResetForNewDutyDate(nowUtc);
        Save(nowUtc);
    }

    /// <summary>
    /// Time is credited only during a session, after a first credited instant, and when the clock
    /// moves forward.
    /// </summary>
    private void AdvanceTo(DateTimeOffset nowUtc)
    {
        if (!_gameSessionActive)
            return;

        if (_lastUpdatedUtc == default || nowUtc <= _lastUpdatedUtc)
            return;

        var start = _lastUpdatedUtc;
        var elapsed = nowUtc - start;
        if (elapsed <= MaximumRecoveryPeriod)
        {
            AdvanceAcrossDutyDates(_activity, start, nowUtc);
        }
    }

    private void AdvanceAcrossDutyDates(
        TachographActivity activity,
        DateTimeOffset intervalStartUtc,
        DateTimeOffset intervalEndUtc)
    {
        // A long recovery window may span one or more midnights. Each Berlin
        // duty-date boundary starts a fresh 24-hour period and, if still
        // derived as a break, a new break event segment.

        var segmentStart = intervalStartUtc;

        // If the interval starts on a different duty date from the current day, the day rolls over
        // first so the first segment lands in the right day.
        if (_currentDay.DutyDate != GetDutyDate(segmentStart))
            ResetForNewDutyDate(segmentStart);

        while (segmentStart < intervalEndUtc)
        {
            // Segments end at the next Berlin midnight or at the interval end; e.g. 23:30 to 00:45
            // local time gives 30 minutes, then 45 minutes on the new date.
            var nextBoundary = GetNextDutyDateBoundary(segmentStart);
            var segmentEnd = nextBoundary < intervalEndUtc
                ? nextBoundary
                : intervalEndUtc;

            AddDuration(activity, segmentEnd - segmentStart);
            segmentStart = segmentEnd;

            if (segmentStart < intervalEndUtc)
            {
                // Close the derived break segment before midnight. A continued
                // recovered pause starts a new public segment after the reset.
                if (activity == TachographActivity.Break)
                    CloseBreakPeriod(segmentStart, keepActiveBreak: true);

                // The next boundary is itself a Berlin duty date. Reset from the
                // boundary instant, not from now, so all remaining seconds are
                // credited after reaching a midnight crossed while offline.
                ResetForNewDutyDate(segmentStart);
                if (activity == TachographActivity.Break)
                    StartBreakEventSegment(segmentStart);
            }
        }
    }

    /// <summary>
    /// Takes the next local midnight after the instant's duty date and converts it to UTC; under
    /// winter time (UTC+1), local midnight is 23:00 UTC of the previous calendar day.
    /// </summary>
    private static DateTimeOffset GetNextDutyDateBoundary(DateTimeOffset utc)
    {
        var currentDutyDate = GetDutyDate(utc);
        var localBoundary = currentDutyDate.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var utcBoundary = TimeZoneInfo.ConvertTimeToUtc(localBoundary, BerlinTimeZone);
        return new DateTimeOffset(utcBoundary, TimeSpan.Zero);
    }

    /// <summary>
    /// Converts wall time into scaled seconds by the activity's factor; e.g. 60 seconds of driving
    /// at factor 2 adds 120. Inactive time adds nothing because its factor is 0. Driving raises the
    /// since-break counter; a break raises both break counters and applies split-break logic before
    /// the day totals are added.
    /// </summary>
    private void AddDuration(TachographActivity activity, TimeSpan elapsed)
    {
        var factor = activity switch
        {
            TachographActivity.Driving => _timeFactors.DrivingFactor,
            TachographActivity.Break => _timeFactors.BreakFactor,
            TachographActivity.Availability => _timeFactors.WorkFactor,
            _ => 0
        };
        var seconds = elapsed.TotalSeconds * factor;

        if (activity == TachographActivity.Driving)
        {
            _drivingSinceLastBreakSeconds += seconds;
            _currentDay = _currentDay with
            {
                DrivingSinceLastBreakSeconds = _drivingSinceLastBreakSeconds,
                FirstSplitBreakTaken = _firstSplitBreakTaken
            };
        }
        else if (activity == TachographActivity.Break)
        {
            var previousBreakSeconds = _currentBreakSystemSeconds;
            _currentBreakSystemSeconds += seconds;
            _currentBreakEventSystemSeconds += seconds;
            // The previous total is passed so ApplyBreakProgress can count only the newly
            // qualifying seconds.
            ApplyBreakProgress(previousBreakSeconds);
            // The carry-over values are mirrored into the day record, since a completed break may
            // just have reset them.
            _currentDay = _currentDay with
            {
                DrivingSinceLastBreakSeconds = _drivingSinceLastBreakSeconds,
                FirstSplitBreakTaken = _firstSplitBreakTaken
            };
        }

        _currentDay = activity switch
        {
            TachographActivity.Driving => _currentDay with
            {
                DrivingSeconds = _currentDay.DrivingSeconds + seconds
            },
            TachographActivity.Availability => _currentDay with
            {
                AvailabilitySeconds = _currentDay.AvailabilitySeconds + seconds
            },
            TachographActivity.Break => _currentDay with
            {
                BreakSeconds = _currentDay.BreakSeconds + seconds
            },
            _ => _currentDay
        };
    }
    /// <summary>
    /// Does nothing on the same date. Otherwise it archives the current day if it holds any time,
    /// replacing any earlier entry for that date, and starts an empty day that carries over
    /// driving-since-break and the split flag, because both span days. The day's break events are
    /// cleared and state is saved.
    /// </summary>
    private void ResetForNewDutyDate(DateTimeOffset nowUtc)
    {
        var currentDutyDate = GetDutyDate(nowUtc);
        if (_currentDay.DutyDate == currentDutyDate)
            return;

        if (_currentDay.DrivingSeconds > 0
                || _currentDay.AvailabilitySeconds > 0
                || _currentDay.BreakSeconds > 0)
        {
            // A recovery or clock update may hand back a day that was already
            // rolled over. Never duplicate a day in the local history store.
            _completedDays.RemoveAll(day => day.DutyDate == _currentDay.DutyDate);
            _completedDays.Add(_currentDay with { UpdatedAtUtc = nowUtc, BreakEvents = _currentDayBreakEvents.ToArray() });
            // Drops the oldest archived day once more than 365 are held.
            if (_completedDays.Count > 365)
                _completedDays.RemoveAt(0);
        }

        _currentDay = NewDay(currentDutyDate) with
        {
            DrivingSinceLastBreakSeconds = _drivingSinceLastBreakSeconds,
            FirstSplitBreakTaken = _firstSplitBreakTaken
        };
        _currentDayBreakEvents.Clear();
        Save(nowUtc);
    }

    /// <summary>
    /// The break counts as a second part whenever split progress already exists; the required
    /// remainder is 2700 minus that progress, e.g. 900 gives 1800.
    /// </summary>
    private void StartBreakPeriod(DateTimeOffset nowUtc)
    {
        _currentBreakStartedUtc = nowUtc;
        _currentBreakSystemSeconds = 0;
        _currentBreakEventSystemSeconds = 0;
        _currentBreakIsSecondPart = _splitBreakProgressSeconds > 0;
        _currentBreakDrivingBeforeSeconds = _drivingSinceLastBreakSeconds;
        _currentBreakRequiredSeconds = Math.Max(
            0,
            FullBreakSeconds - _splitBreakProgressSeconds);
    }

    private void StartBreakEventSegment(DateTimeOffset nowUtc)
    {
        // Split-break balances remain; only a new event segment starts.
        _currentBreakStartedUtc = nowUtc;
        _currentBreakEventSystemSeconds = 0;
    }

    /// <summary>
    /// An event is recorded only for a positive interval that received credited seconds; empty
    /// segments are dropped. With keepActiveBreak set, as at a midnight split, the break totals and
    /// snapshots survive so the break keeps counting toward its requirement.
    /// </summary>
    private void CloseBreakPeriod(
        DateTimeOffset nowUtc,
        bool keepActiveBreak = false)
    {
        if (_currentBreakStartedUtc is { } startedUtc
            && nowUtc > startedUtc
            && _currentBreakEventSystemSeconds > 0)
        {
            _currentDayBreakEvents.Add(new TachographBreakEvent(
                startedUtc,
                nowUtc,
                _currentBreakEventSystemSeconds,
                _currentBreakDrivingBeforeSeconds,
                _currentBreakRequiredSeconds,
                _currentBreakIsSecondPart));
            // Drops the oldest event once more than 100 are held.
            if (_currentDayBreakEvents.Count > 100)
                _currentDayBreakEvents.RemoveAt(0);
        }

        _currentBreakStartedUtc = null;
        _currentBreakEventSystemSeconds = 0;

        if (!keepActiveBreak)
        {
            _currentBreakSystemSeconds = 0;
            _currentBreakIsSecondPart = false;
            _currentBreakDrivingBeforeSeconds = 0;
            _currentBreakRequiredSeconds = 0;
        }
    }

    /// <summary>
    /// A single break reaching 45 minutes clears the requirement. Otherwise, once the break reaches
    /// 15 minutes, the step that crosses that mark adds the whole break and later steps add only
    /// the increment. E.g. 800 to 950 adds 950; then 950 to 1000 adds 50. Progress is capped at
    /// 2700, and reaching the cap also completes the requirement.
    /// </summary>
    private void ApplyBreakProgress(double previousBreakSystemSeconds)
    {
        if (_currentBreakSystemSeconds >= FullBreakSeconds)
        {
            CompleteBreakRequirement();
        }
        // Progress of 0 after the 15-minute mark means this break already completed the
        // requirement; its further seconds start no new first part.
        else if (_currentBreakSystemSeconds >= MinimumSplitBreakSeconds
            && (previousBreakSystemSeconds < MinimumSplitBreakSeconds || _splitBreakProgressSeconds > 0))
        {
            var newSeconds = previousBreakSystemSeconds < MinimumSplitBreakSeconds
                ? _currentBreakSystemSeconds
                : _currentBreakSystemSeconds - previousBreakSystemSeconds;
            _splitBreakProgressSeconds = Math.Min(FullBreakSeconds, _splitBreakProgressSeconds + newSeconds);
            if (_splitBreakProgressSeconds >= FullBreakSeconds)
                CompleteBreakRequirement();
        }

        _firstSplitBreakTaken = _splitBreakProgressSeconds > 0;
    }

    /// <summary>
    /// Resets the driving allowance and split state after a qualifying break; day totals are left
    /// unchanged.
    /// </summary>
    private void CompleteBreakRequirement()
    {
        _splitBreakProgressSeconds = 0;
        _drivingSinceLastBreakSeconds = 0;
        _firstSplitBreakTaken = false;
    }

    /// <summary>
    /// Allows 10 hours unless two extended days already exist this week, not counting today.
    /// </summary>
    private double GetDailyDrivingLimitSeconds()
        => GetExtendedDrivingDaysThisWeek(excludingCurrentDay: true) >= 2
            ? StandardDailyDrivingLimitSeconds
            : ExtendedDailyDrivingLimitSeconds;

    /// <summary>
    /// Counts distinct duty dates in the Monday-based week whose driving exceeds 9 hours. Distinct
    /// keeps the current day from counting twice if it also appears in the archive.
    /// </summary>
    private int GetExtendedDrivingDaysThisWeek(bool excludingCurrentDay = false)
    {
        var weekStart = GetWeekStart(_currentDay.DutyDate);
        var weekEnd = weekStart.AddDays(7);
        return _completedDays
            .Append(_currentDay)
            .Where(day => day.DutyDate >= weekStart && day.DutyDate < weekEnd
                && (!excludingCurrentDay || day.DutyDate != _currentDay.DutyDate)
                && day.DrivingSeconds > StandardDailyDrivingLimitSeconds)
            .Select(day => day.DutyDate)
            .Distinct()
            .Count();
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so Sunday gives (0 + 6) % 7 = 6 days back and Monday gives 0.
    /// </summary>
    private static DateOnly GetWeekStart(DateOnly dutyDate)
    {
        var day = (int)dutyDate.DayOfWeek;
        var daysFromMonday = (day + 6) % 7;
        return dutyDate.AddDays(-daysFromMonday);
    }

    /// <summary>
    /// Inactive when the game is incompatible, the snapshot is missing or the game is paused. Above
    /// 0.5 m/s the activity is driving. Otherwise the manual choice applies if set; with none, the
    /// engine decides: off means break, on means availability.
    /// </summary>
    private static TachographActivity GetActivity(
        Ets2TelemetrySnapshot? snapshot,
        bool hasCompatibleGame,
        TachographActivity? manualActivity)
    {
        if (!hasCompatibleGame || snapshot is not { } s || s.Paused != 0)
            return TachographActivity.Inactive;

        if (s.SpeedMetersPerSecond > 0.5f)
            return TachographActivity.Driving;

        return manualActivity ?? (s.EngineEnabled == 0
            ? TachographActivity.Break
            : TachographActivity.Availability);
    }

    private static TachographDayRecord NewDay(DateOnly dutyDate)
        => new(dutyDate, 0, 0, 0, DateTimeOffset.UtcNow);

    /// <summary>
    /// The duty date is the Berlin local calendar date of the instant.
    /// </summary>
    private static DateOnly GetDutyDate(DateTimeOffset utc)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(utc, BerlinTimeZone).DateTime);

    /// <summary>
    /// Writes to a temporary file, then moves it over the target, so the target is replaced in one
    /// move rather than rewritten in place. Version 1 matches the check in Load. Exceptions from
    /// the file calls propagate to the caller.
    /// </summary>
    private void Save(DateTimeOffset nowUtc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? throw new InvalidOperationException("Der Speicherort des Fahrtenschreibers ist ungültig."));
        var temp = _path + ".tmp";
        var document = new TachographDocument(
            1,
            _currentDay with
            {
                UpdatedAtUtc = nowUtc,
                BreakEvents = _currentDayBreakEvents.ToArray(),
                DrivingSinceLastBreakSeconds = _drivingSinceLastBreakSeconds,
                FirstSplitBreakTaken = _firstSplitBreakTaken
            },
            _completedDays,
            _activity,
            _gameId,
            _activitySinceUtc,
            nowUtc,
            _manualStationaryActivity,
            _timeFactors.DrivingFactor,
            _timeFactors.WorkFactor,
            _timeFactors.BreakFactor,
            _drivingSinceLastBreakSeconds,
            _firstSplitBreakTaken,
            _currentBreakSystemSeconds,
            _currentBreakIsSecondPart,
            _currentBreakStartedUtc,
            _currentBreakEventSystemSeconds,
            _currentBreakDrivingBeforeSeconds,
            _currentBreakRequiredSeconds,
            _splitBreakProgressSeconds);
        File.WriteAllText(temp, JsonSerializer.Serialize(document, JsonOptions));
        File.Move(temp, _path, overwrite: true);
        _lastPersistedUtc = nowUtc;
    }

    /// <summary>
    /// Accepts null; otherwise needs at most 100 events, each ending no earlier than it started,
    /// with finite, non-negative seconds and a required break of at most 2700.
    /// </summary>
    private static bool AreValidBreakEvents(IReadOnlyList<TachographBreakEvent>? events)
        => events is null || events.Count <= 100
            && events.All(breakEvent =>
                breakEvent.EndedUtc >= breakEvent.StartedUtc
                && double.IsFinite(breakEvent.SystemSeconds)
                && breakEvent.SystemSeconds >= 0
                && double.IsFinite(breakEvent.DrivingBeforeSeconds)
                && breakEvent.DrivingBeforeSeconds >= 0
                && double.IsFinite(breakEvent.RequiredBreakSeconds)
                && breakEvent.RequiredBreakSeconds >= 0
                && breakEvent.RequiredBreakSeconds <= FullBreakSeconds);

    private static bool AreValidFactors(TachographTimeFactors factors)
        => IsValidFactor(factors.DrivingFactor)
            && IsValidFactor(factors.WorkFactor)
            && IsValidFactor(factors.BreakFactor);

    /// <summary>
    /// Bounds match the message thrown by SetTimeFactors.
    /// </summary>
    private static bool IsValidFactor(double factor)
        => double.IsFinite(factor) && factor >= 0.25 && factor <= 4;

    /// <summary>
    /// The persisted shape. Optional members default to null, so files without them still
    /// deserialize and Load supplies fallbacks.
    /// </summary>
    private sealed record TachographDocument(
        int Version,
        TachographDayRecord CurrentDay,
        IReadOnlyList<TachographDayRecord> CompletedDays,
        TachographActivity Activity,
        string? GameId,
        DateTimeOffset ActivitySinceUtc,
        DateTimeOffset LastUpdatedUtc,
        TachographActivity? ManualStationaryActivity,
        double? DrivingFactor = null,
        double? WorkFactor = null,
        double? BreakFactor = null,
        double? DrivingSinceLastBreakSeconds = null,
        bool? FirstSplitBreakTaken = null,
        double? CurrentBreakSystemSeconds = null,
        bool? CurrentBreakIsSecondPart = null,
        DateTimeOffset? CurrentBreakStartedUtc = null,
        double? CurrentBreakEventSystemSeconds = null,
        double? CurrentBreakDrivingBeforeSeconds = null,
        double? CurrentBreakRequiredSeconds = null,
        double? SplitBreakProgressSeconds = null);

    /// <summary>
    /// A missing file leaves the constructor's blank state. Validation runs before any field is
    /// assigned, so a rejected document changes nothing. IO, access and JSON errors are swallowed.
    /// </summary>
    private void Load()
    {
        if (!File.Exists(_path))
            return;
        try
        {
            var document = JsonSerializer.Deserialize<TachographDocument>(
                File.ReadAllText(_path), JsonOptions);
            if (document?.Version != 1
                || document.CurrentDay.DrivingSeconds < 0
                || document.CurrentDay.AvailabilitySeconds < 0
                || document.CurrentDay.BreakSeconds < 0
                || !double.IsFinite(document.CurrentDay.DrivingSeconds)
                || !double.IsFinite(document.CurrentDay.AvailabilitySeconds)
                || !double.IsFinite(document.CurrentDay.BreakSeconds)
                || !AreValidBreakEvents(document.CurrentDay.BreakEvents)
                || document.CompletedDays.Any(day =>
                    !double.IsFinite(day.DrivingSeconds)
                    || !double.IsFinite(day.AvailabilitySeconds)
                    || !double.IsFinite(day.BreakSeconds)
                    || day.DrivingSeconds < 0
                    || day.AvailabilitySeconds < 0
                    || day.BreakSeconds < 0
                    || !AreValidBreakEvents(day.BreakEvents)))
            {
                return;
            }

            _currentDay = document.CurrentDay with
            {
                BreakEvents = document.CurrentDay.BreakEvents ?? Array.Empty<TachographBreakEvent>()
            };
            _completedDays.Clear();
            _completedDays.AddRange(document.CompletedDays.Select(day => day with
            {
                BreakEvents = day.BreakEvents ?? Array.Empty<TachographBreakEvent>()
            }));
            _activity = document.Activity;
            _manualStationaryActivity = document.ManualStationaryActivity;
            _automaticActivity = document.Activity;
            // If any stored factor is out of range, all three fall back to the defaults.
            _timeFactors = AreValidFactors(new TachographTimeFactors(
                    document.DrivingFactor ?? TachographTimeFactors.Default.DrivingFactor,
                    document.WorkFactor ?? TachographTimeFactors.Default.WorkFactor,
                    document.BreakFactor ?? TachographTimeFactors.Default.BreakFactor))
                ? new TachographTimeFactors(
                    document.DrivingFactor ?? TachographTimeFactors.Default.DrivingFactor,
                    document.WorkFactor ?? TachographTimeFactors.Default.WorkFactor,
                    document.BreakFactor ?? TachographTimeFactors.Default.BreakFactor)
                : TachographTimeFactors.Default;
            _gameId = document.GameId;
            _activitySinceUtc = document.ActivitySinceUtc;
            _lastUpdatedUtc = document.LastUpdatedUtc;
            _currentBreakStartedUtc = document.CurrentBreakStartedUtc;
            _currentBreakSystemSeconds = document.CurrentBreakSystemSeconds is { } breakSeconds
                && double.IsFinite(breakSeconds)
                && breakSeconds >= 0 ? breakSeconds : 0;
            // Without a stored segment value, the whole-break seconds are used.
            _currentBreakEventSystemSeconds = document.CurrentBreakEventSystemSeconds is { } eventSeconds
                && double.IsFinite(eventSeconds)
                && eventSeconds >= 0 ? eventSeconds : _currentBreakSystemSeconds;
            _currentBreakDrivingBeforeSeconds = document.CurrentBreakDrivingBeforeSeconds is { } drivingBefore
                && double.IsFinite(drivingBefore)
                && drivingBefore >= 0 ? drivingBefore : document.DrivingSinceLastBreakSeconds ?? 0;
            // Without a valid stored value, the full 45 minutes is assumed to have been required.
            _currentBreakRequiredSeconds = document.CurrentBreakRequiredSeconds is { } requiredBefore
                && double.IsFinite(requiredBefore)
                && requiredBefore >= 0 ? requiredBefore : FullBreakSeconds;
            _drivingSinceLastBreakSeconds = document.DrivingSinceLastBreakSeconds is { } drivingSeconds
                && double.IsFinite(drivingSeconds)
                && drivingSeconds >= 0 ? drivingSeconds : 0;
            _firstSplitBreakTaken = document.FirstSplitBreakTaken == true;
            // Without stored progress, 900 seconds is inferred when a first split part was taken
            // and the current break is its second part; otherwise progress starts at 0.
            _splitBreakProgressSeconds = document.SplitBreakProgressSeconds is { } splitSeconds
                && double.IsFinite(splitSeconds)
                && splitSeconds >= 0 ? Math.Min(splitSeconds, FullBreakSeconds)
                : _firstSplitBreakTaken && document.CurrentBreakIsSecondPart == true ? MinimumSplitBreakSeconds : 0;
            _currentBreakIsSecondPart = document.CurrentBreakIsSecondPart == true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt local time record must not stop telemetry collection.
        }
    }
}
