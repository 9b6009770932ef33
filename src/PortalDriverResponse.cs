/*
 * Describes one driver as the company portal reports it and derives German display texts from its
 * mostly nullable fields. Each text property checks the online, telemetry and null state it needs,
 * and otherwise returns a fixed placeholder, so none returns null.
 */

namespace Quasarel.Telemetry.Agent;

internal sealed record PortalDriverResponse(
    string DriverId,
    string DisplayName,
    string Status,
    bool IsActive,
    bool IsOnline,
    string? DiscordRole,
    DateTimeOffset? LastSeenUtc,
    double? CurrentSpeedKph,
    double? CruiseControlKph,
    bool HasTelemetry,
    string? Cargo,
    string? SourceCity,
    string? DestinationCity,
    uint BusStopsRemaining,
    string? NextBusStop,
    double? RemainingKm,
    int? ProgressPercent,
    string? TruckName,
    double? FuelLiters,
    double? FuelCapacityLiters,
    int? FuelPercent,
    bool HasWorldPosition,
    double? WorldPositionX,
    double? WorldPositionZ,
    double? OdometerKm,
    string? AvatarUrl)
{
    public bool HasProgress => IsOnline && ProgressPercent.HasValue;
    public bool HasBusStops => IsOnline && BusStopsRemaining > 0;

    /// <summary>
    /// Offline drivers show a dash even when a last speed is still stored.
    /// </summary>
    public string SpeedText => IsOnline && HasTelemetry && CurrentSpeedKph is { } speed
        ? $"{speed:N1} km/h"
        : "—";

    public string CargoText
    {
        get
        {
            if (!HasTelemetry || string.IsNullOrWhiteSpace(Cargo))
            {
                return "Keine aktuellen Auftragsdaten";
            }

            // Cargo is non-null here because of the check above; offline drivers keep their last
            // cargo, prefixed with "Zuletzt:".
            return IsOnline ? Cargo! : $"Zuletzt: {Cargo}";
        }
    }

    /// <summary>
    /// One city alone is enough, so the missing side renders empty: only a source of Hamburg gives
    /// "Hamburg → ".
    /// </summary>
    public string RouteText => HasTelemetry && (!string.IsNullOrWhiteSpace(SourceCity) || !string.IsNullOrWhiteSpace(DestinationCity))
        ? $"{SourceCity} → {DestinationCity}"
        : "Keine aktuelle Navigation";

    /// <summary>
    /// With stops left, the distance is labelled as the whole route: 12.34 km with 3 stops gives
    /// "Gesamtroute: 12.3 km", and with 0 stops "Noch 12.3 km".
    /// </summary>
    public string RemainingText => RemainingKm is { } remaining
        ? $"{(BusStopsRemaining > 0 ? "Gesamtroute: " : "Noch ")}{remaining:N1} km"
        : "Keine Navigationsroute";

    public string NavigationStatusText => IsOnline ? "Keine Navigationsroute" : "Keine aktuelle Navigation";

    public string BusStopsText => $"{BusStopsRemaining} Stops bis zum Ziel";

    public string VehicleText => string.IsNullOrWhiteSpace(TruckName) ? "—" : TruckName;

    /// <summary>
    /// A capacity of zero or less falls back to the placeholder; the percent is optional, so 300 of
    /// 600 L at 50 gives "300 / 600 L (50 %)".
    /// </summary>
    public string FuelText => FuelLiters is { } liters && FuelCapacityLiters is { } capacity && capacity > 0
        ? $"{liters:N0} / {capacity:N0} L" + (FuelPercent is { } percent ? $" ({percent} %)" : string.Empty)
        : "Nicht verfügbar";

    public string PositionText => HasWorldPosition && WorldPositionX is { } x && WorldPositionZ is { } z
        ? $"{x:N0} / {z:N0}"
        : "—";

    public string OdometerText => OdometerKm is { } odometer ? $"{odometer:N1} km" : "—";

    public string UpdatedText => LastSeenUtc is { } seen
        ? $"Update {TelemetryFormatting.FormatBerlinDateTime(seen)}"
        : "Keine aktuellen Telemetriedaten";

    public string NextStopText => string.IsNullOrWhiteSpace(NextBusStop) ? "Wird ermittelt" : NextBusStop!;
}
