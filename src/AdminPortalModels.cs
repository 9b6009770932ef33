/*
 * Dashboard snapshot and request shapes for changing drivers and convoys.
 */
namespace Quasarel.Telemetry.Agent;

internal sealed record PortalDashboardResponse(
    IReadOnlyList<PortalDriverResponse> Drivers,
    IReadOnlyList<PortalTripResponse> Trips);

internal sealed record UpdatePortalDriverRequest(string DisplayName, bool IsActive);

internal sealed record ConvoyMemberRequest(string DriverId, bool IsActive);

/// <summary>
/// Each member carries its own active flag, and the manual speed limit is nullable, so a request
/// may omit it.
/// </summary>
internal sealed record UpdateConvoyRequest(
    string LeaderDriverId,
    string SpeedLimitSource,
    double? ManualSpeedLimitKph,
    IReadOnlyList<ConvoyMemberRequest> Members);
