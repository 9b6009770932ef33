/*
 * The signed-in driver: access token, display name and the portal role; code pairing gives no
 * role, so RoleName may be null.
 */
namespace Quasarel.Telemetry.Agent;

internal sealed record DriverCredential(string AccessToken, string DriverName, string? RoleName);
