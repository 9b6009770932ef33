/*
 * Immutable positional record carrying an access token, driver name and role name.
 */

namespace Quasarel.Telemetry.Agent;

internal sealed record DiscordLoginResponse(string AccessToken, string DriverName, string RoleName);
