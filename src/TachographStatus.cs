/*
 * Holds one tachograph snapshot in an immutable positional record, whose generated equality
 * compares every member.
 */
using System;

namespace Quasarel.Telemetry.Agent;

/// <summary>
/// Durations are seconds held as doubles, and the activity start is a DateTimeOffset.
/// </summary>
internal sealed record TachographStatus(
    TachographActivity Activity,
    string GameId,
    DateTimeOffset ActivitySinceUtc,
    TachographDayRecord CurrentDay,
    TachographTimeFactors TimeFactors,
    TachographActivity? ManualStationaryActivity,
    bool CanSelectManualActivity,
    double DrivingSinceLastBreakSeconds,
    double CurrentBreakSystemSeconds,
    double NextBreakInSeconds,
    double NextBreakRequiredSeconds,
    double DailyDrivingLimitSeconds,
    int ExtendedDrivingDaysThisWeek);
