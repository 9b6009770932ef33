/*
 * Sends the agent's requests to the portal's HTTP API and maps the JSON replies onto response
 * types. Covered calls include pairing and Discord login, live telemetry and presence, and
 * logbook, tachograph, webhook, convoy and driver data. Every method uses one static HttpClient:
 * it builds a request with a relative path, adds a bearer token where one is taken, sends it and
 * checks the status. Some methods check with EnsureSuccessStatusCode; others use
 * EnsureSuccessAsync, which puts the server's JSON error detail into the exception message.
 * Reading methods deserialize the body and throw a JsonException with a German message when the
 * body is the JSON literal null.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Quasarel.Telemetry.Agent;

/// <summary>
/// Holds no instance state, so the class adds no order of calls; each method passes its token
/// explicitly.
/// </summary>
internal sealed class TelemetryUploadClient
{
    /// <summary>
    /// One client is shared by every instance and call. Relative paths such as "api/pair" are
    /// resolved against BaseAddress. The 4-second timeout applies to each whole request, including
    /// reading the body, and it surfaces as a TaskCanceledException rather than an
    /// HttpRequestException.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        BaseAddress = PortalAddress.Resolve("https://portal.example/"),
        Timeout = TimeSpan.FromSeconds(4)
    };

    /// <summary>
    /// Posts the pairing code without any Authorization header, because no token exists yet, and
    /// returns whatever the server answers.
    /// </summary>
    public async Task<DriverPairingResponse> PairAsync(string code, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await HttpClient.PostAsJsonAsync(
            "api/pair",
            new PairingRequest(code),
            cancellationToken);
        // A non-success status throws a plain HttpRequestException carrying only the status, not
        // the server's error body.
        response.EnsureSuccessStatusCode();
        // ReadFromJsonAsync yields null only for a JSON null body; malformed JSON throws its own
        // JsonException before the ?? is reached.
        return await response.Content.ReadFromJsonAsync<DriverPairingResponse>(cancellationToken)
            ?? throw new JsonException("Der Server hat keine gültige Kopplungsantwort gesendet.");
    }

    /// <summary>
    /// Sends the login code together with its verifier in a single body, so the server can check
    /// that both come from the same login attempt.
    /// </summary>
    public async Task<DiscordLoginResponse> ExchangeDiscordLoginCodeAsync(
        string code,
        string codeVerifier,
        CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await HttpClient.PostAsJsonAsync(
            "api/auth/discord/exchange",
            new DiscordLoginCodeRequest(code, codeVerifier),
            cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DiscordLoginResponse>(cancellationToken)
            ?? throw new JsonException("Der Server hat keine gültige Discord-Anmeldeantwort gesendet.");
    }

    /// <summary>
    /// The sample is built before anything is sent. An unsupported GameId therefore throws
    /// InvalidDataException from TelemetrySample.From, and no request leaves the machine.
    /// </summary>
    public async Task UploadAsync(
        string token,
        Ets2TelemetrySnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "api/telemetry")
        {
            Content = JsonContent.Create(TelemetrySample.From(snapshot))
        };
        // The header is set directly rather than through AddAuthorization, so a blank token is not
        // skipped here.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        // No body is read on success; the method only confirms that the upload was accepted.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Uses DELETE on the current-status resource. Like the other token-only calls below, it sends
    /// no body and reports failure through EnsureSuccessStatusCode.
    /// </summary>
    public async Task ClearCurrentStatusAsync(string token, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Delete, "api/telemetry/current");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Posts with no content, so the request consists only of the path and the bearer token.
    /// </summary>
    public async Task RecordClientPresenceAsync(string token, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "api/telemetry/presence");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends a DELETE to the driver credential resource using the token it removes.
    /// </summary>
    public async Task RevokeDriverAsync(string token, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Delete, "api/driver/credential");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Targets the driver session resource rather than the credential, so it is a separate call
    /// from RevokeDriverAsync.
    /// </summary>
    public async Task ClearDriverSessionAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Delete, "api/driver/session");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Takes no token, so this request carries no Authorization header.
    /// </summary>
    public async Task<PortalDashboardResponse> GetPortalDashboardAsync(
        string? period = null,
        CancellationToken cancellationToken = default)
    {
        // A null period omits the query string entirely. An empty string still produces
        // "?period=". Escaping keeps values with "&" or spaces inside the single parameter.
        string path = period is null ? "api/v1/dashboard" : $"api/v1/dashboard?period={Uri.EscapeDataString(period)}";
        using HttpRequestMessage request = new(HttpMethod.Get, path);

        using HttpResponseMessage response = await HttpClient.SendAsync(
            request,
            cancellationToken);
        // From here on, failures go through EnsureSuccessAsync, so the exception message includes
        // the status, the path and any server detail.
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<PortalDashboardResponse>(cancellationToken)
            ?? throw new JsonException("Der Server hat keine gültigen Dashboarddaten gesendet.");
    }

    public async Task<IReadOnlyList<PortalTripResponse>> GetDriverTripsAsync(
        string token,
        string period,
        CancellationToken cancellationToken = default)
    {
        // Period is required here. For example, "2024 Q1" becomes "period=2024%20Q1".
        string path = $"api/v1/driver/trips?period={Uri.EscapeDataString(period)}";
        using HttpRequestMessage request = new(HttpMethod.Get, path);
        // AddAuthorization leaves the header off for a blank token, so the server decides how to
        // answer an anonymous request.
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(
            request,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // An empty JSON array deserializes to an empty list. Only a null body reaches the throw.
        return await response.Content.ReadFromJsonAsync<IReadOnlyList<PortalTripResponse>>(cancellationToken)
            ?? throw new JsonException("Der Server hat keine gültigen Fahrtenbuchdaten gesendet.");
    }

    /// <summary>
    /// Reads the signed-in driver's own tachograph days; GetAdminTachographAsync reads the admin
    /// view instead.
    /// </summary>
    public async Task<IReadOnlyList<DriverTachographDayResponse>> GetDriverTachographAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, "api/v1/driver/tachograph");
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(
            request,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<DriverTachographDayResponse>>(cancellationToken)
            ?? throw new JsonException("Der Server hat keine gültigen Fahrtenschreiberdaten gesendet.");
    }

    /// <summary>
    /// Returns the admin variant of the day records, from the admin tachograph path.
    /// </summary>
    public async Task<IReadOnlyList<AdminDriverTachographDayResponse>> GetAdminTachographAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, "api/v1/admin/tachograph");
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(
            request,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<AdminDriverTachographDayResponse>>(cancellationToken)
            ?? throw new JsonException("Der Server hat keine gültigen Admin-Fahrtenschreiberdaten gesendet.");
    }


    /// <summary>
    /// Both the driver id and the period are escaped. A driverId of "a/b" becomes "a%2Fb", so it
    /// stays one path segment and cannot shift the route.
    /// </summary>
    public async Task<AdminDriverReportResponse> GetAdminDriverReportAsync(
        string token,
        string driverId,
        string period,
        CancellationToken cancellationToken = default)
    {
        string path = $"api/v1/admin/drivers/{Uri.EscapeDataString(driverId)}/report?period={Uri.EscapeDataString(period)}";
        using HttpRequestMessage request = new(HttpMethod.Get, path);
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<AdminDriverReportResponse>(cancellationToken)
            ?? throw new JsonException("Der Server hat keine gültigen Admin-Fahrerdaten gesendet.");
    }
    /// <summary>
    /// Puts one day's correction for the given driver. The success response body is ignored.
    /// </summary>
    public async Task UpdateAdminTachographDayAsync(
        string token,
        string driverId,
        UpdateAdminTachographDayRequest update,
        CancellationToken cancellationToken = default)
    {
        // Escaping the id keeps the request on the intended driver's tachograph path.
        string path = $"api/v1/admin/drivers/{Uri.EscapeDataString(driverId)}/tachograph";
        using HttpRequestMessage request = new(HttpMethod.Put, path)
        {
            Content = JsonContent.Create(update)
        };
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(
            request,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }


    /// <summary>
    /// Reads the factors from the non-admin path. UpdateTachographTimeFactorsAsync writes them
    /// through the admin path.
    /// </summary>
    public async Task<TachographTimeFactorsResponse> GetTachographTimeFactorsAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, "api/v1/tachograph/time-factors");
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<TachographTimeFactorsResponse>(cancellationToken)
            ?? throw new JsonException("Der Server hat ungültige Fahrtenschreiberfaktoren gesendet.");
    }

    /// <summary>
    /// Returns the factors the server confirms after saving, which may differ from what was sent if
    /// the server adjusts them.
    /// </summary>
    public async Task<TachographTimeFactorsResponse> UpdateTachographTimeFactorsAsync(
        string token,
        UpdateTachographTimeFactorsRequest update,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Put, "api/v1/admin/tachograph/time-factors")
        {
            Content = JsonContent.Create(update)
        };
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<TachographTimeFactorsResponse>(cancellationToken)
            ?? throw new JsonException("Der Server hat die gespeicherten Fahrtenschreiberfaktoren nicht bestätigt.");
    }

    /// <summary>
    /// Reads the admin Discord webhook settings for tachograph notifications.
    /// </summary>
    public async Task<TachographWebhookAdminSettingsResponse> GetTachographWebhookSettingsAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, "api/v1/admin/tachograph/webhook-settings");
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<TachographWebhookAdminSettingsResponse>(cancellationToken)
            ?? throw new JsonException("Der Server hat keine gültigen Discord-Webhook-Einstellungen gesendet.");
    }

    /// <summary>
    /// Like the factor update, this returns the stored settings as the server confirms them.
    /// </summary>
    public async Task<TachographWebhookAdminSettingsResponse> UpdateTachographWebhookSettingsAsync(
        string token,
        UpdateTachographWebhookSettingsRequest update,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Put, "api/v1/admin/tachograph/webhook-settings")
        {
            Content = JsonContent.Create(update)
        };
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<TachographWebhookAdminSettingsResponse>(cancellationToken)
            ?? throw new JsonException("Der Server hat die Discord-Webhook-Einstellungen nicht bestätigt.");
    }

    /// <summary>
    /// Wraps the list in DriverTachographSyncRequest so the body is a single object rather than a
    /// bare array, and sends all days in one PUT.
    /// </summary>
    public async Task SyncDriverTachographAsync(
        string token,
        IReadOnlyList<DriverTachographDayRequest> days,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Put, "api/v1/driver/tachograph")
        {
            Content = JsonContent.Create(new DriverTachographSyncRequest(days))
        };
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
    /// <summary>
    /// Reads the current convoy state for the token's driver.
    /// </summary>
    public async Task<ConvoyStateResponse> GetConvoyAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, "api/v1/convoy");
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<ConvoyStateResponse>(cancellationToken)
            ?? throw new JsonException("Der Server hat keine gültigen Convoidaten gesendet.");
    }

    /// <summary>
    /// Failures here throw without server detail, because the status is checked with
    /// EnsureSuccessStatusCode rather than EnsureSuccessAsync.
    /// </summary>
    public async Task SaveConvoyAsync(
        string token,
        UpdateConvoyRequest update,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Put, "api/v1/convoy")
        {
            Content = JsonContent.Create(update)
        };
        AddAuthorization(request, token);
        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }


    /// <summary>
    /// Posts an empty body; the token alone identifies who asks to lead the convoy.
    /// </summary>
    public async Task TakeOverConvoyLeadershipAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "api/v1/convoy/take-lead");
        AddAuthorization(request, token);
        using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns the full driver list in one response, with no paging parameters.
    /// </summary>
    public async Task<IReadOnlyList<PortalDriverResponse>> GetAdminDriversAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, "api/v1/admin/drivers");
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(
            request,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<PortalDriverResponse>>(cancellationToken)
            ?? throw new JsonException("Der Server hat keine gültige Fahrerliste gesendet.");
    }

    /// <summary>
    /// Updates one driver record. The escaped id forms the last path segment.
    /// </summary>
    public async Task UpdateAdminDriverAsync(
        string token,
        string driverId,
        UpdatePortalDriverRequest update,
        CancellationToken cancellationToken = default)
    {
        string path = $"api/v1/admin/drivers/{Uri.EscapeDataString(driverId)}";
        using HttpRequestMessage request = new(HttpMethod.Put, path)
        {
            Content = JsonContent.Create(update)
        };
        AddAuthorization(request, token);

        using HttpResponseMessage response = await HttpClient.SendAsync(
            request,
            cancellationToken);
        // Only success is checked; the response body is not read.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A null, empty or whitespace token adds no header rather than sending "Bearer " with nothing
    /// after it.
    /// </summary>
    private static void AddAuthorization(HttpRequestMessage request, string token)
    {
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Turns a failed response into an HttpRequestException whose StatusCode property is set, so
    /// callers can branch on the code and still show a readable message.
    /// </summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The body is read even when it is not JSON; GetErrorDetail then decides whether it
        // contributes anything.
        string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        // AbsolutePath drops the query string, so period values never appear in the message.
        string path = response.RequestMessage?.RequestUri?.AbsolutePath ?? "unbekannter Endpunkt";
        string? detail = GetErrorDetail(response.Content.Headers.ContentType?.MediaType, responseBody);
        // For example, a 404 on the convoy path with detail "Kein Convoy" becomes "HTTP 404 (Not
        // Found) bei /api/v1/convoy: Kein Convoy".
        string message = $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase}) bei {path}";
        if (detail is not null)
            message += ": " + detail;

        // The null inner exception and the status code match the HttpRequestException constructor
        // that takes a message, an inner exception and a status.
        throw new HttpRequestException(
            message,
            null,
            response.StatusCode);
    }

    /// <summary>
    /// Returns a short readable error text taken from a JSON error body, or null when there is
    /// nothing usable.
    /// </summary>
    private static string? GetErrorDetail(string? mediaType, string responseBody)
    {
        // Any media type containing "json" qualifies, so both "application/json" and
        // "application/problem+json" are parsed. Text or HTML bodies give no detail.
        if (string.IsNullOrWhiteSpace(mediaType) || !mediaType.Contains("json", StringComparison.OrdinalIgnoreCase))
            return null;

        try
        {
            using JsonDocument document = JsonDocument.Parse(responseBody);
            // Arrays, strings or numbers at the root carry no named fields, so they give no
            // detail.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            // Looks at "detail" before "title", so the more specific problem text wins when both
            // exist.
            foreach (string propertyName in new[] { "detail", "title" })
            {
                // Non-string values such as numbers or nested objects are skipped, and the loop
                // moves on to the next name.
                if (document.RootElement.TryGetProperty(propertyName, out JsonElement value)
                    && value.ValueKind == JsonValueKind.String)
                {
                    string? detail = value.GetString();
                    // An empty string falls through to "title". Texts longer than 240 characters
                    // are cut to 240 and an ellipsis is added, so a 300-character detail shows as
                    // its first 240 characters plus "…".
                    if (!string.IsNullOrEmpty(detail))
                        return detail.Length <= 240 ? detail : detail[..240] + "…";
                }
            }
        }
        catch (JsonException)
        {
            // A body labelled as JSON that fails to parse still yields a message, so the reader
            // knows the error body was unusable.
            return "Die JSON-Fehlerantwort des Servers war ungültig.";
        }

        // Reached when the object has neither a non-empty "detail" nor a non-empty "title".
        return null;
    }

    /// <summary>
    /// Serialized as the body of the pairing POST.
    /// </summary>
    private sealed record PairingRequest(string Code);

    /// <summary>
    /// Carries the login code and its verifier in one JSON body for the exchange call.
    /// </summary>
    private sealed record DiscordLoginCodeRequest(string Code, string CodeVerifier);

    /// <summary>
    /// Flat wire shape of one telemetry upload. JsonContent.Create uses web defaults, so these
    /// property names go out in camelCase. Flags such as GameRunning and Paused stay ints rather
    /// than bools.
    /// </summary>
    private sealed record TelemetrySample(
        int ProtocolVersion,
        string GameId,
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
        ulong JobDeliveredAtUtcMilliseconds,
        uint BusStopsRemaining,
        ulong? ExpectedIncome,
        string Cargo,
        string SourceCity,
        string DestinationCity,
        string SourceCompany,
        string DestinationCompany,
        string TruckBrand,
        string TruckName,
        string NextBusStop,
        string TruckCountry)
    {
        /// <summary>
        /// Copies the snapshot field by field; the only conversions are the ProtocolVersion cast to
        /// int and the numeric game id turned into "ets2" (1) or "ats" (2). Any other id throws, so
        /// unknown games are never uploaded.
        /// </summary>
        public static TelemetrySample From(Ets2TelemetrySnapshot snapshot) => new(
            (int)snapshot.ProtocolVersion,
            snapshot.GameId switch
            {
                1 => "ets2",
                2 => "ats",
                _ => throw new InvalidDataException("Das erkannte Spiel wird nicht unterstützt.")
            },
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
            snapshot.JobDeliveredAtUtcMilliseconds,
            snapshot.BusStopsRemaining,
            snapshot.ExpectedIncome,
            snapshot.Cargo,
            snapshot.SourceCity,
            snapshot.DestinationCity,
            snapshot.SourceCompany,
            snapshot.DestinationCompany,
            snapshot.TruckBrand,
            snapshot.TruckName,
            snapshot.NextBusStop,
            snapshot.TruckCountry);
    }
}
