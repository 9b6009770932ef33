/*
 * Wraps four portal calls around one shared static HttpClient. Pairing posts a code and returns
 * the parsed reply. Uploading a snapshot, clearing the current status and revoking the driver
 * credential each send a bearer token and return nothing. The class keeps no instance state, so
 * each call receives its token as an argument and calls can come in any order. Every call turns a
 * non-success status into an HttpRequestException through EnsureSuccessStatusCode, which carries
 * the status but not the server's error text.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quasarel.Telemetry.Agent;

internal sealed class TelemetryUploadClient
{
    /// <summary>
    /// Shared by every instance and call, and relative paths resolve against the base address
    /// because it ends in a slash. The 4-second timeout covers the whole request, including
    /// buffering the body, and it expires as a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        BaseAddress = new Uri("https://upload-host.example/"),
        Timeout = TimeSpan.FromSeconds(4),
    };

    public async Task<DriverPairingResponse> PairAsync(string code, CancellationToken cancellationToken = default)
    {
        using var response = await HttpClient.PostAsJsonAsync("api/pair", new PairingRequest(code), cancellationToken);
        response.EnsureSuccessStatusCode();
        // ReadFromJsonAsync returns null only when the body is the JSON literal null, which the ??
        // turns into a JsonException. Malformed JSON throws its own exception before that point.
        return await response.Content.ReadFromJsonAsync<DriverPairingResponse>(cancellationToken)
            ?? throw new JsonException("Der Server hat keine gültige Kopplungsantwort gesendet.");
    }

    public async Task UploadAsync(string token, Ets2TelemetrySnapshot snapshot, CancellationToken cancellationToken = default)
    {
        // The snapshot is converted to a TelemetrySample before the request is sent, so nothing
        // leaves the machine if that conversion throws.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/telemetry")
        {
            Content = JsonContent.Create(TelemetrySample.From(snapshot)),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await HttpClient.SendAsync(request, cancellationToken);
        // On success no body is read, because the method only confirms that the upload was
        // accepted.
        response.EnsureSuccessStatusCode();
    }

    public async Task ClearCurrentStatusAsync(string token, CancellationToken cancellationToken = default)
    {
        // DELETE with no body, so only the path and the token identify what gets cleared.
        using var request = new HttpRequestMessage(HttpMethod.Delete, "api/telemetry/current");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await HttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task RevokeDriverAsync(string token, CancellationToken cancellationToken = default)
    {
        // Removes the credential by using the same token that authorizes this request.
        using var request = new HttpRequestMessage(HttpMethod.Delete, "api/driver/credential");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await HttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    private sealed record PairingRequest(string Code);

    /// <summary>
    /// Flat wire shape of one upload. JsonContent.Create uses web defaults, so these names go out
    /// in camelCase, and flags such as Paused stay ints rather than bools.
    /// </summary>
    private sealed record TelemetrySample(
        int ProtocolVersion,
        int GameRunning,
        int Paused,
        float SpeedMetersPerSecond,
        float EngineRpm,
        int Gear,
        float CruiseControlMetersPerSecond,
        float FuelLiters,
        float FuelCapacityLiters,
        float SpeedLimitMetersPerSecond,
        int EngineEnabled,
        uint GameTimeMinutes,
        int JobActive,
        int CargoLoaded,
        float CargoMassKg,
        uint PlannedDistanceKm,
        float NavigationDistanceMeters,
        float NavigationTimeSeconds,
        float OdometerKm,
        int HasWorldPosition,
        double WorldPositionX,
        double WorldPositionY,
        double WorldPositionZ,
        string Cargo,
        string SourceCity,
        string DestinationCity,
        string SourceCompany,
        string DestinationCompany,
        string TruckBrand,
        string TruckName)
    {
        /// <summary>
        /// Copies the snapshot field by field in declaration order, and the only conversion is
        /// casting ProtocolVersion to int.
        /// </summary>
        public static TelemetrySample From(Ets2TelemetrySnapshot snapshot) => new(
            (int)snapshot.ProtocolVersion,
            snapshot.GameRunning,
            snapshot.Paused,
            snapshot.SpeedMetersPerSecond,
            snapshot.EngineRpm,
            snapshot.Gear,
            snapshot.CruiseControlMetersPerSecond,
            snapshot.FuelLiters,
            snapshot.FuelCapacityLiters,
            snapshot.SpeedLimitMetersPerSecond,
            snapshot.EngineEnabled,
            snapshot.GameTimeMinutes,
            snapshot.JobActive,
            snapshot.CargoLoaded,
            snapshot.CargoMassKg,
            snapshot.PlannedDistanceKm,
            snapshot.NavigationDistanceMeters,
            snapshot.NavigationTimeSeconds,
            snapshot.OdometerKm,
            snapshot.HasWorldPosition,
            snapshot.WorldPositionX,
            snapshot.WorldPositionY,
            snapshot.WorldPositionZ,
            snapshot.Cargo,
            snapshot.SourceCity,
            snapshot.DestinationCity,
            snapshot.SourceCompany,
            snapshot.DestinationCompany,
            snapshot.TruckBrand,
            snapshot.TruckName);
    }
}
