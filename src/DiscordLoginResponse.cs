/*
 * Immutable positional record carrying an access token, driver name and role name.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Quasarel.Telemetry.Agent;

internal sealed record DiscordLoginResponse(string AccessToken, string DriverName, string RoleName);
