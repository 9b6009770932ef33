/*
 * Immutable positional record pairing an access token with a driver name.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Quasarel.Telemetry.Agent;

internal sealed record DriverPairingResponse(string AccessToken, string DriverName);
