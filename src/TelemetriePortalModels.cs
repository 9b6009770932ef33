/*
 * Defines two immutable records: one holds a delivery and exposes computed display strings that
 * show "--" when a value is missing, and one holds a single duty day's tachograph totals with
 * optional break events and split-break state.
 */
using System;

namespace Quasarel.Telemetry.Agent
{
    internal sealed record PortalTripResponse(
        string DriverName,
        string GameId,
        DateTimeOffset StartedUtc,
        DateTimeOffset? EndedUtc,
        string Status,
        string Cargo,
        string SourceCity,
        string DestinationCity,
        string SourceCompany,
        string DestinationCompany,
        double CargoMassKg,
        uint PlannedDistanceKm,
        ulong? ExpectedIncome,
        double? CargoDamagePercent,
        string TruckBrand,
        string TruckName,
        string MapDlc,
        string CargoDlc,
        double? AverageSpeedKph,
        double? DrivenDistanceKm,
        double? DrivingSeconds,
        double? MaximumSpeedKph,
        string TruckCountry)
    {
        public string DeliveryTimestampText => EndedUtc is DateTimeOffset endedUtc
            ? $"✓ {TelemetryFormatting.FormatBerlinDateTime(endedUtc)}"
            : "--";

        /// <summary>
        /// A trip with no end time shows "--"; otherwise the elapsed hours use one decimal, e.g. a
        /// start at 08:00 and an end at 12:30 gives "4.5 h".
        /// </summary>
        public string DurationText => EndedUtc is not DateTimeOffset endedUtc
            ? "--"
            : $"{(endedUtc - StartedUtc).TotalHours:F1} h";

        /// <summary>
        /// Kilograms become tonnes with one decimal, e.g. 18500 gives "18.5 t"; N1 follows the
        /// current culture's separators.
        /// </summary>
        public string CargoMassText => $"{CargoMassKg / 1000.0:N1} t";

        public string AverageSpeedText => AverageSpeedKph is double averageSpeed
            ? $"{averageSpeed:N1} km/h"
            : "--";

        public string MaximumSpeedText => MaximumSpeedKph is double maximumSpeed
            ? $"{maximumSpeed:N1} km/h"
            : "--";

        public string DrivingTimeText => DrivingSeconds is double drivingSeconds
            ? TelemetryFormatting.FormatTachographDuration(drivingSeconds)
            : "--";

        /// <summary>
        /// A blank or whitespace-only country counts as missing.
        /// </summary>
        public string TruckCountryText => !string.IsNullOrWhiteSpace(TruckCountry)
            ? TruckCountry
            : "--";
    }

    /// <summary>
    /// Only the date, the three totals and the update time are required; the trailing parameters
    /// have defaults.
    /// </summary>
    internal sealed record DriverTachographDayRequest(
        DateOnly DutyDate,
        double DrivingSeconds,
        double AvailabilitySeconds,
        double BreakSeconds,
        DateTimeOffset UpdatedAtUtc,
        IReadOnlyList<TachographBreakEvent>? BreakEvents = null,
        double DrivingSinceLastBreakSeconds = 0.0,
        bool FirstSplitBreakTaken = false,
        string? TruckPlate = null);
}
