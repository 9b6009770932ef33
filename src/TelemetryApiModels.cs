/*
 * Immutable records hold convoy state, with its members nested as a list, and the outcome of an
 * update check.
 */
namespace Quasarel.Telemetry.Agent;

/// <summary>
/// The two speed values default to null when a caller omits them.
/// </summary>
internal sealed record ConvoyMemberResponse(string DriverId, string DisplayName, bool IsActive, string Status, double? CurrentSpeedKph = null, double? CruiseControlKph = null);

internal sealed record ConvoyStateResponse(string? LeaderDriverId, string? LeaderName, string SpeedLimitSource, double? ManualSpeedLimitKph, double? EffectiveSpeedLimitKph, IReadOnlyList<ConvoyMemberResponse> Members, bool CanManage, bool CanTakeLead);
public sealed record UpdateManifest(string Version, string PackageUrl, string Sha256, string ReleaseNotes);
/// <summary>
/// Update is nullable, so a result can carry just a message.
/// </summary>
public readonly record struct UpdateCheckResult(UpdateManifest? Update, string Message);
