/*
 * Stand-in for the company portal's HTTP API (the real portal can't be had here). It serves the
 * routes that the client calls, with the client's own record shapes, from in-memory state seeded
 * from seed.json: pairing and a stand-in for the Discord consent page, telemetry status and trips,
 * tachograph days, time factors and webhook settings, the convoy, the admin driver list and an
 * update package that it builds at start.
 * Start: dotnet run --project stubs/PortalStandIn -- --urls http://127.0.0.1:5080
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Quasarel.Telemetry.Agent;

PortalStandIn.Create(args).Run();

public static class PortalStandIn
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var state = new PortalState(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));

        app.MapPost("api/pair", (PairingRequest request) => state.Locked(() =>
        {
            var driver = state.Drivers.FirstOrDefault(d => d.PairingCode is not null && d.PairingCode == request.Code);
            if (driver is null)
                return Problem(404, "Der Fahrercode ist ungültig oder wurde bereits verwendet.");
            driver.PairingCode = null;
            return Results.Ok(new DriverPairingResponse(state.IssueToken(driver), driver.DisplayName));
        }));

        // Stands in for the Discord consent page: signs in the driver named by ?driver= or the first.
        app.MapGet("auth/discord/login", (string clientState, string codeChallenge, int callbackPort, string? driver) => state.Locked(() =>
        {
            var signedIn = state.Drivers.FirstOrDefault(d => driver is null || d.Id == driver);
            var callback = $"http://127.0.0.1:{callbackPort}/discord-callback/?state={Uri.EscapeDataString(clientState)}";
            if (signedIn is null || !signedIn.IsActive)
                return Results.Redirect(callback + "&result=" + (signedIn is null ? "role_required" : "account_disabled"));
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            state.LoginCodes[code] = (signedIn, codeChallenge);
            return Results.Redirect(callback + "&result=success&code=" + code);
        }));

        app.MapPost("api/auth/discord/exchange", (DiscordCodeRequest request) => state.Locked(() =>
        {
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(request.CodeVerifier ?? "")))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (request.Code is null || !state.LoginCodes.Remove(request.Code, out var login) || login.Challenge != challenge)
                return Problem(400, "Der Anmeldecode ist ungültig.");
            return Results.Ok(new DiscordLoginResponse(state.IssueToken(login.Driver), login.Driver.DisplayName, login.Driver.Role));
        }));

        app.MapPost("api/telemetry", (HttpContext http, TelemetryUpload sample) => state.Signed(http, driver =>
        {
            state.RecordSample(driver, sample, DateTimeOffset.UtcNow);
            return Results.NoContent();
        }));
        app.MapPost("api/telemetry/presence", (HttpContext http) => state.Signed(http, driver =>
        {
            driver.LastSeenUtc = DateTimeOffset.UtcNow;
            return Results.NoContent();
        }));
        app.MapDelete("api/telemetry/current", (HttpContext http) => state.Signed(http, driver =>
        {
            driver.Current = null;
            return Results.NoContent();
        }));
        // Revoking the credential and signing out both end the token and the live status.
        app.MapDelete("api/driver/{what:regex(^(credential|session)$)}", (HttpContext http) => state.Signed(http, driver =>
        {
            state.Tokens.Remove(PortalState.BearerToken(http)!);
            driver.Current = null;
            return Results.NoContent();
        }));

        app.MapGet("api/v1/dashboard", (string? period) => state.Locked(() => state.InPeriod(period, start => Results.Ok(
            new PortalDashboardResponse(
                state.Drivers.Where(d => d.IsActive).Select(d => state.ToResponse(d)).ToArray(),
                state.Trips.Where(t => t.EndedUtc >= start).Select(t => t.Trip).ToArray())))));
        app.MapGet("api/v1/driver/trips", (HttpContext http, string period) => state.Signed(http, driver => state.InPeriod(period, start =>
            Results.Ok(state.Trips.Where(t => t.Driver == driver && t.EndedUtc >= start).Select(t => t.Trip).ToArray()))));

        app.MapGet("api/v1/driver/tachograph", (HttpContext http) => state.Signed(http, driver =>
            Results.Ok(driver.Days.Values.OrderBy(d => d.Day.DutyDate).Select(d => ToDriverDay(d.Day)).ToArray())));
        app.MapPut("api/v1/driver/tachograph", (HttpContext http, DriverTachographSyncRequest sync) => state.Signed(http, driver =>
        {
            // A day an administrator corrected is kept against later synchronisations.
            foreach (var day in sync.Days.Where(day => !(driver.Days.TryGetValue(day.DutyDate, out var kept) && kept.IsManuallyEdited)))
                driver.Days[day.DutyDate] = (day, false);
            return Results.NoContent();
        }));
        app.MapGet("api/v1/admin/tachograph", (HttpContext http) => state.Admin(http, _ =>
        {
            var firstDate = TelemetryFormatting.GetBerlinDate(DateTimeOffset.UtcNow).AddDays(-30);
            return Results.Ok(state.Drivers.SelectMany(d => d.Days.Values.Where(v => v.Day.DutyDate >= firstDate).Select(v =>
                new AdminDriverTachographDayResponse(d.Id, d.DisplayName, v.Day.DutyDate, v.Day.DrivingSeconds, v.Day.AvailabilitySeconds,
                    v.Day.BreakSeconds, v.Day.UpdatedAtUtc, v.IsManuallyEdited, v.Day.TruckPlate)))
                .OrderByDescending(d => d.DutyDate).ToArray());
        }));
        app.MapPut("api/v1/admin/drivers/{driverId}/tachograph", (HttpContext http, string driverId, UpdateAdminTachographDayRequest update) =>
            state.Admin(http, _ =>
            {
                if (state.Drivers.FirstOrDefault(d => d.Id == driverId) is not { } driver)
                    return Problem(404, "Fahrer nicht gefunden.");
                if (new[] { update.DrivingSeconds, update.AvailabilitySeconds, update.BreakSeconds }.Any(s => !double.IsFinite(s) || s < 0 || s > 360_000))
                    return Problem(400, "Zeiten müssen zwischen 0 und 100 Stunden liegen.");
                var previous = driver.Days.TryGetValue(update.DutyDate, out var entry) ? entry.Day : null;
                driver.Days[update.DutyDate] = (new DriverTachographDayRequest(update.DutyDate, update.DrivingSeconds, update.AvailabilitySeconds,
                    update.BreakSeconds, DateTimeOffset.UtcNow, previous?.BreakEvents, previous?.DrivingSinceLastBreakSeconds ?? 0,
                    previous?.FirstSplitBreakTaken ?? false, previous?.TruckPlate), true);
                return Results.NoContent();
            }));
        app.MapGet("api/v1/admin/drivers/{driverId}/report", (HttpContext http, string driverId, string period) => state.Admin(http, _ =>
            state.InPeriod(period, start => state.Drivers.FirstOrDefault(d => d.Id == driverId) is not { } driver
                ? Problem(404, "Fahrer nicht gefunden.")
                : Results.Ok(new AdminDriverReportResponse(
                    state.Trips.Where(t => t.Driver == driver && t.EndedUtc >= start).Select(t => t.Trip).ToArray(),
                    driver.Days.Values.Select(d => ToDriverDay(d.Day)).ToArray())))));

        app.MapGet("api/v1/tachograph/time-factors", (HttpContext http) => state.Signed(http, _ => Results.Ok(state.TimeFactors)));
        app.MapPut("api/v1/admin/tachograph/time-factors", (HttpContext http, UpdateTachographTimeFactorsRequest update) => state.Admin(http, _ =>
        {
            if (new[] { update.DrivingFactor, update.WorkFactor, update.BreakFactor }.Any(f => !double.IsFinite(f) || f < 0.25 || f > 4))
                return Problem(400, "Jeder Faktor muss zwischen 0,25 und 4,0 liegen.");
            state.TimeFactors = new TachographTimeFactorsResponse(update.DrivingFactor, update.WorkFactor, update.BreakFactor, DateTimeOffset.UtcNow);
            return Results.Ok(state.TimeFactors);
        }));
        app.MapGet("api/v1/admin/tachograph/webhook-settings", (HttpContext http) => state.Admin(http, _ => Results.Ok(state.WebhookResponse())));
        app.MapPut("api/v1/admin/tachograph/webhook-settings", (HttpContext http, UpdateTachographWebhookSettingsRequest update) => state.Admin(http, _ =>
        {
            if (!string.IsNullOrWhiteSpace(update.WebhookUrl))
            {
                if (!Uri.TryCreate(update.WebhookUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
                    return Problem(400, "Die Webhook-URL muss eine https-Adresse sein.");
                state.WebhookUrl = update.WebhookUrl;
            }
            else if (update.ClearWebhookUrl)
            {
                state.WebhookUrl = null;
            }
            state.Webhook = update;
            state.WebhookUpdatedUtc = DateTimeOffset.UtcNow;
            return Results.Ok(state.WebhookResponse());
        }));

        app.MapGet("api/v1/convoy", (HttpContext http) => state.Locked(() => Results.Ok(state.ConvoyFor(state.Authenticate(http)))));
        app.MapPut("api/v1/convoy", (HttpContext http, UpdateConvoyRequest update) => state.Signed(http, driver =>
        {
            if (!state.ConvoyFor(driver).CanManage)
                return Problem(403, "Nur Administratoren oder der Convoi-Führer dürfen den Convoi ändern.");
            if (!update.Members.Any(m => m.IsActive && m.DriverId == update.LeaderDriverId))
                return Problem(400, "Der Führer muss ein aktives Convoi-Mitglied sein.");
            if (update.SpeedLimitSource is not ("manual" or "leader")
                || update.SpeedLimitSource == "manual" && update.ManualSpeedLimitKph is not (>= 30 and <= 130))
                return Problem(400, "Die Limit-Quelle oder das manuelle Tempolimit ist ungültig.");
            if (update.Members.FirstOrDefault(m => state.Drivers.All(d => d.Id != m.DriverId)) is { } unknown)
                return Problem(400, $"Unbekannter Fahrer {unknown.DriverId}.");
            state.Convoy = update;
            return Results.NoContent();
        }));
        app.MapPost("api/v1/convoy/take-lead", (HttpContext http) => state.Signed(http, driver =>
        {
            if (!state.ConvoyFor(driver).CanTakeLead)
                return Problem(403, "Nur aktive Convoi-Mitglieder können die Führung übernehmen.");
            state.Convoy = state.Convoy with { LeaderDriverId = driver.Id };
            return Results.NoContent();
        }));

        app.MapGet("api/v1/admin/drivers", (HttpContext http) => state.Admin(http, _ =>
            Results.Ok(state.Drivers.Select(d => state.ToResponse(d)).ToArray())));
        app.MapPut("api/v1/admin/drivers/{driverId}", (HttpContext http, string driverId, UpdatePortalDriverRequest update) => state.Admin(http, _ =>
        {
            if (state.Drivers.FirstOrDefault(d => d.Id == driverId) is not { } driver)
                return Problem(404, "Fahrer nicht gefunden.");
            if (string.IsNullOrWhiteSpace(update.DisplayName))
                return Problem(400, "Der Name darf nicht leer sein.");
            driver.DisplayName = update.DisplayName.Trim();
            driver.IsActive = update.IsActive;
            return Results.NoContent();
        }));

        app.MapGet("api/v1/client/update", (HttpContext http) => Results.Ok(new UpdateManifest(
            state.UpdateVersion, "updates/package.zip", Convert.ToHexString(SHA256.HashData(state.UpdatePackage)),
            $"Stand-in-Paket {state.UpdateVersion}.")));
        app.MapGet("updates/package.zip", () => Results.File(state.UpdatePackage, "application/zip"));
        return app;
    }

    internal static IResult Problem(int status, string detail) => Results.Problem(detail: detail, statusCode: status);

    private static DriverTachographDayResponse ToDriverDay(DriverTachographDayRequest day) => new(day.DutyDate, day.DrivingSeconds,
        day.AvailabilitySeconds, day.BreakSeconds, day.UpdatedAtUtc, day.BreakEvents, day.DrivingSinceLastBreakSeconds,
        day.FirstSplitBreakTaken, day.TruckPlate);
}

internal sealed record PairingRequest(string? Code);

internal sealed record DiscordCodeRequest(string? Code, string? CodeVerifier);

/// <summary>
/// The fields of the client's upload that the portal shows.
/// </summary>
internal sealed record TelemetryUpload(string GameId, float SpeedMetersPerSecond, float CruiseControlMetersPerSecond, float FuelLiters,
    float FuelCapacityLiters, int JobActive, float CargoMassKg, uint PlannedDistanceKm, float NavigationDistanceMeters, float OdometerKm,
    int HasWorldPosition, double WorldPositionX, double WorldPositionZ, ulong JobDeliveredAtUtcMilliseconds, uint BusStopsRemaining,
    ulong? ExpectedIncome, string Cargo, string SourceCity, string DestinationCity, string SourceCompany, string DestinationCompany,
    string TruckBrand, string TruckName, string NextBusStop, string TruckCountry);

internal sealed class Driver
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "";
    public bool IsActive { get; set; }
    public string? PairingCode { get; set; }
    public TelemetryUpload? Current;
    public DateTimeOffset? LastSeenUtc;
    public (DateTimeOffset StartedUtc, float StartOdometerKm, double MaximumSpeedKph)? OpenJob;
    public ulong LastDeliveredAtUtcMilliseconds;
    public readonly Dictionary<DateOnly, (DriverTachographDayRequest Day, bool IsManuallyEdited)> Days = [];
}

internal sealed class PortalState
{
    private readonly object _gate = new();
    public List<Driver> Drivers { get; }
    public string UpdateVersion { get; }
    public byte[] UpdatePackage { get; }
    public Dictionary<string, Driver> Tokens { get; } = [];
    public Dictionary<string, (Driver Driver, string Challenge)> LoginCodes { get; } = [];
    public List<(Driver Driver, DateTimeOffset EndedUtc, PortalTripResponse Trip)> Trips { get; } = [];
    public TachographTimeFactorsResponse TimeFactors { get; set; }
    public UpdateTachographWebhookSettingsRequest? Webhook { get; set; }
    public string? WebhookUrl { get; set; }
    public DateTimeOffset? WebhookUpdatedUtc { get; set; }
    public UpdateConvoyRequest Convoy { get; set; } = new("", "manual", 90, []);

    public PortalState(string seedJson)
    {
        using var seed = JsonDocument.Parse(seedJson);
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Drivers = seed.RootElement.GetProperty("drivers").Deserialize<List<Driver>>(web)!;
        UpdateVersion = seed.RootElement.GetProperty("updateVersion").GetString()!;
        var factors = TachographTimeFactors.Default;
        TimeFactors = new(factors.DrivingFactor, factors.WorkFactor, factors.BreakFactor, DateTimeOffset.UtcNow);
        using var package = new MemoryStream();
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, leaveOpen: true))
        using (var script = new StreamWriter(zip.CreateEntry("UpdateAndInstall.ps1").Open()))
        {
            script.Write($"param([string]$PackageDirectory, [int]$ClientProcessId)\nWrite-Host \"Stand-in-Update {UpdateVersion} aus $PackageDirectory für Prozess $ClientProcessId\"\n");
        }
        UpdatePackage = package.ToArray();
    }

    public IResult Locked(Func<IResult> handler)
    {
        lock (_gate)
            return handler();
    }

    public static string? BearerToken(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
    }

    public Driver? Authenticate(HttpContext http) => BearerToken(http) is { } token && Tokens.TryGetValue(token, out var driver) ? driver : null;

    public IResult Signed(HttpContext http, Func<Driver, IResult> handler) => Locked(() => Authenticate(http) is { } driver
        ? handler(driver)
        : PortalStandIn.Problem(401, "Nicht angemeldet oder Anmeldung abgelaufen."));

    public IResult Admin(HttpContext http, Func<Driver, IResult> handler) => Signed(http, driver => driver.Role == "Administrator"
        ? handler(driver)
        : PortalStandIn.Problem(403, "Nur für Administratoren."));

    public string IssueToken(Driver driver)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        Tokens[token] = driver;
        return token;
    }

    /// <summary>
    /// Trips and reports count from the first Berlin day of the period; Monday starts a week.
    /// </summary>
    public IResult InPeriod(string? period, Func<DateTimeOffset, IResult> handler)
    {
        var today = TelemetryFormatting.GetBerlinDate(DateTimeOffset.UtcNow);
        // The handler gets the day before the period's first date at 22:00 UTC. For a first date
        // in summer time (UTC+2) that is Berlin midnight. In winter time (UTC+1) it is 23:00
        // Berlin time on the previous day, so this stub's period starts an hour early. A trip that
        // ends in that hour is counted here, though a start at Berlin midnight would leave it out.
        DateOnly? first = period switch
        {
            "day" => today,
            "week" or null => today.AddDays(-(((int)today.DayOfWeek + 6) % 7)),
            "month" => new DateOnly(today.Year, today.Month, 1),
            _ => null
        };
        // One day earlier in UTC covers the Berlin offset; exact enough for a stand-in.
        return first is { } date
            ? handler(new DateTimeOffset(date.AddDays(-1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).AddHours(22))
            : PortalStandIn.Problem(400, "Unbekannter Zeitraum.");
    }

    public void RecordSample(Driver driver, TelemetryUpload sample, DateTimeOffset nowUtc)
    {
        driver.Current = sample;
        driver.LastSeenUtc = nowUtc;
        var speedKph = sample.SpeedMetersPerSecond * 3.6;
        if (sample.JobActive == 1)
            driver.OpenJob = driver.OpenJob is { } job
                ? job with { MaximumSpeedKph = Math.Max(job.MaximumSpeedKph, speedKph) }
                : (nowUtc, sample.OdometerKm, speedKph);
        if (sample.JobDeliveredAtUtcMilliseconds == 0 || sample.JobDeliveredAtUtcMilliseconds <= driver.LastDeliveredAtUtcMilliseconds)
            return;

        // A new delivery time closes the open job as a trip.
        driver.LastDeliveredAtUtcMilliseconds = sample.JobDeliveredAtUtcMilliseconds;
        var endedUtc = DateTimeOffset.FromUnixTimeMilliseconds((long)sample.JobDeliveredAtUtcMilliseconds);
        var opened = driver.OpenJob ?? (endedUtc, sample.OdometerKm, speedKph);
        driver.OpenJob = null;
        var drivenKm = Math.Max(0, sample.OdometerKm - opened.StartOdometerKm);
        var seconds = Math.Max(0, (endedUtc - opened.StartedUtc).TotalSeconds);
        Trips.Add((driver, endedUtc, new PortalTripResponse(driver.DisplayName, sample.GameId, opened.StartedUtc, endedUtc, "Abgegeben",
            sample.Cargo, sample.SourceCity, sample.DestinationCity, sample.SourceCompany, sample.DestinationCompany, sample.CargoMassKg,
            sample.PlannedDistanceKm, sample.ExpectedIncome, null, sample.TruckBrand, sample.TruckName, "", "",
            seconds > 0 ? drivenKm / (seconds / 3600) : null, drivenKm, seconds, opened.MaximumSpeedKph, sample.TruckCountry)));
    }

    public PortalDriverResponse ToResponse(Driver driver)
    {
        var online = driver.Current is not null && driver.LastSeenUtc > DateTimeOffset.UtcNow.AddMinutes(-1);
        var sample = driver.Current;
        double? remainingKm = sample is { NavigationDistanceMeters: > 0 } ? sample.NavigationDistanceMeters / 1000.0 : null;
        return new PortalDriverResponse(driver.Id, driver.DisplayName,
            !driver.IsActive ? "Deaktiviert" : online ? "Online" : "Offline", driver.IsActive, online, driver.Role, driver.LastSeenUtc,
            sample?.SpeedMetersPerSecond * 3.6, sample?.CruiseControlMetersPerSecond * 3.6, sample is not null, sample?.Cargo,
            sample?.SourceCity, sample?.DestinationCity, sample?.BusStopsRemaining ?? 0, sample?.NextBusStop, remainingKm,
            sample is { PlannedDistanceKm: > 0 } && remainingKm is { } km ? (int)Math.Clamp(100 - km / sample.PlannedDistanceKm * 100, 0, 100) : null,
            sample is null ? null : $"{sample.TruckBrand} {sample.TruckName}".Trim(), sample?.FuelLiters, sample?.FuelCapacityLiters,
            sample is { FuelCapacityLiters: > 0 } ? (int)Math.Round(sample.FuelLiters / sample.FuelCapacityLiters * 100) : null,
            sample?.HasWorldPosition == 1, sample?.WorldPositionX, sample?.WorldPositionZ, sample?.OdometerKm, null);
    }

    /// <summary>
    /// Administrators and the leader manage; an active member who is not leader may take the lead.
    /// </summary>
    public ConvoyStateResponse ConvoyFor(Driver? viewer)
    {
        var leader = Drivers.FirstOrDefault(d => d.Id == Convoy.LeaderDriverId);
        var members = Convoy.Members.Select(m => (Member: m, Driver: Drivers.First(d => d.Id == m.DriverId))).ToArray();
        double? effective = Convoy.SpeedLimitSource == "leader"
            ? leader?.Current is { CruiseControlMetersPerSecond: > 0 } leading ? leading.CruiseControlMetersPerSecond * 3.6 : null
            : Convoy.ManualSpeedLimitKph;
        return new ConvoyStateResponse(leader?.Id, leader?.DisplayName, Convoy.SpeedLimitSource, Convoy.ManualSpeedLimitKph, effective,
            members.Select(m => new ConvoyMemberResponse(m.Driver.Id, m.Driver.DisplayName, m.Member.IsActive, ToResponse(m.Driver).Status,
                m.Driver.Current?.SpeedMetersPerSecond * 3.6, m.Driver.Current?.CruiseControlMetersPerSecond * 3.6)).ToArray(),
            viewer is not null && (viewer.Role == "Administrator" || viewer == leader),
            viewer is not null && viewer != leader && members.Any(m => m.Driver == viewer && m.Member.IsActive));
    }

    public TachographWebhookAdminSettingsResponse WebhookResponse() => new(WebhookUrl is not null, Webhook?.Enabled ?? false,
        Webhook?.NotifyShiftEnd ?? false, Webhook?.NotifyBreakLimit ?? false, Webhook?.NotifyDailyLimit ?? false, WebhookUpdatedUtc);
}
