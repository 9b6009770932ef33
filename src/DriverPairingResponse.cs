/*
 * Immutable positional record pairing an access token with a driver name.
 */

namespace Quasarel.Telemetry.Agent;

internal sealed record DriverPairingResponse(string AccessToken, string DriverName);
