/*
 * Positional records with no behaviour: each gets value equality over all its properties and
 * init-only properties, so an instance can't change after construction.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quasarel.Telemetry.Agent;

internal sealed record DriverTachographSyncRequest(IReadOnlyList<DriverTachographDayRequest> Days);

/// <summary>
/// The last four parameters are optional, so a caller can build a day from the totals alone and get
/// no break events, zero driving since the last break, false and no plate.
/// </summary>
internal sealed record DriverTachographDayResponse(
    DateOnly DutyDate,
    double DrivingSeconds,
    double AvailabilitySeconds,
    double BreakSeconds,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<TachographBreakEvent>? BreakEvents = null,
    double DrivingSinceLastBreakSeconds = 0,
    bool FirstSplitBreakTaken = false,
    string? TruckPlate = null);

/// <summary>
/// Unlike the driver's own day record, it adds driver identity and a manual-edit flag.
/// </summary>
internal sealed record AdminDriverTachographDayResponse(
    string DriverId,
    string? DriverName,
    DateOnly DutyDate,
    double DrivingSeconds,
    double AvailabilitySeconds,
    double BreakSeconds,
    DateTimeOffset UpdatedAtUtc,
    bool IsManuallyEdited,
    string? TruckPlate = null);

internal sealed record AdminDriverReportResponse(
    IReadOnlyList<PortalTripResponse> Trips,
    IReadOnlyList<DriverTachographDayResponse> TachographDays);

internal sealed record TachographTimeFactorsResponse(
    double DrivingFactor,
    double WorkFactor,
    double BreakFactor,
    DateTimeOffset UpdatedAtUtc);
