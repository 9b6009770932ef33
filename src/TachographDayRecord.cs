/*
 * Immutable records hold one duty day's tachograph totals, its break events with split-break
 * details, and factors for scaling driving, work and break time.
 */

namespace Quasarel.Telemetry.Agent;

internal sealed record TachographDayRecord(
    DateOnly DutyDate,
    double DrivingSeconds,
    double AvailabilitySeconds,
    double BreakSeconds,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<TachographBreakEvent>? BreakEvents = null,
    double DrivingSinceLastBreakSeconds = 0,
    bool FirstSplitBreakTaken = false,
    string? TruckPlate = null)
{
    /// <summary>
    /// Work is driving plus availability, with break time excluded; for example, 3600 driving and
    /// 1800 availability give 5400.
    /// </summary>
    public double TotalWorkSeconds => DrivingSeconds + AvailabilitySeconds;
}

internal sealed record TachographBreakEvent(
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    double SystemSeconds,
    double DrivingBeforeSeconds = 0,
    double RequiredBreakSeconds = 0,
    bool IsSecondSplitPart = false);

internal sealed record TachographTimeFactors(double DrivingFactor, double WorkFactor, double BreakFactor)
{
    /// <summary>
    /// Scales driving by 1.25 and breaks by 1.75 and leaves work unchanged, returning the same
    /// shared instance on every read.
    /// </summary>
    public static TachographTimeFactors Default { get; } = new(
        DrivingFactor: 1.25,
        WorkFactor: 1.0,
        BreakFactor: 1.75);
}
