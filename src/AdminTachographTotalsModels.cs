/*
 * Holds a driver's tachograph day as display text and raw seconds, and a correction request
 * carrying only the three editable second counts.
 */
namespace Quasarel.Telemetry.Agent;

internal sealed record AdminTachographDayRow(
    string DriverId,
    DateOnly DutyDate,
    string DriverName,
    string DutyDateText,
    string DrivingText,
    string AvailabilityText,
    string BreakText,
    string TotalWorkText,
    string TruckPlateText,
    string UpdatedText,
    bool IsManuallyEdited,
    double DrivingSeconds,
    double AvailabilitySeconds,
    double BreakSeconds);

/// <summary>
/// The request carries no driver ID, so only the duty date identifies the day.
/// </summary>
internal sealed record UpdateAdminTachographDayRequest(
    DateOnly DutyDate,
    double DrivingSeconds,
    double AvailabilitySeconds,
    double BreakSeconds);
