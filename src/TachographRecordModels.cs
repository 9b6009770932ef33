/*
 * Immutable records that carry the tachograph time-factor and webhook-settings update requests,
 * the admin webhook settings reply and one formatted report row; they hold data and define no
 * behaviour.
 */
using System;

namespace Quasarel.Telemetry.Agent;

internal sealed record UpdateTachographTimeFactorsRequest(
    double DrivingFactor,
    double WorkFactor,
    double BreakFactor);

/// <summary>
/// Reports only whether a webhook URL is set, as a flag, and never carries the URL itself.
/// </summary>
internal sealed record TachographWebhookAdminSettingsResponse(
    bool HasWebhookUrl,
    bool Enabled,
    bool NotifyShiftEnd,
    bool NotifyBreakLimit,
    bool NotifyDailyLimit,
    DateTimeOffset? UpdatedUtc);

internal sealed record UpdateTachographWebhookSettingsRequest(
    string? WebhookUrl,
    bool ClearWebhookUrl,
    bool Enabled,
    bool NotifyShiftEnd,
    bool NotifyBreakLimit,
    bool NotifyDailyLimit);

internal sealed record TachographDayRow(
    string DutyDateText,
    string DrivingText,
    string AvailabilityText,
    string BreakText,
    string TotalWorkText,
    string TruckPlateText,
    string BreakEventsText);
