using System.Globalization;
using System.Net;
using Xunit;
using static Quasarel.Telemetry.Agent.Tests.TestEnvironment;

namespace Quasarel.Telemetry.Agent.Tests;

/// <summary>
/// The program's own TelemetryUploadClient against the stand-in portal.
/// </summary>
public class PortalClientTests
{
    public PortalClientTests() => CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");

    [Fact]
    public async Task A_pairing_code_gives_a_token_once()
    {
        DriverPairingResponse paired = await Client.PairAsync("BERND-5678");

        Assert.Equal("Bernd Fahrer", paired.DriverName);
        await Client.RecordClientPresenceAsync(paired.AccessToken);
        await Assert.ThrowsAsync<HttpRequestException>(() => Client.PairAsync("BERND-5678"));
    }

    [Fact]
    public async Task The_Discord_code_exchange_gives_the_driver_and_role()
    {
        DiscordLoginResponse login = await SignInAsync("anna");

        Assert.Equal(("Anna Admin", "Administrator"), (login.DriverName, login.RoleName));
        Assert.NotNull(await Client.GetAdminDriversAsync(login.AccessToken));
    }

    [Fact]
    public async Task An_upload_shows_on_the_dashboard_a_delivery_becomes_a_trip_and_clearing_hides_the_status()
    {
        string token = (await SignInAsync("bernd")).AccessToken;
        var driving = Snapshot(speed: 20) with
        {
            JobActive = 1, Cargo = "Holz", SourceCity = "Berlin", DestinationCity = "Hamburg", FuelLiters = 300, FuelCapacityLiters = 600
        };

        await Client.UploadAsync(token, driving);
        PortalDriverResponse shown = (await Client.GetPortalDashboardAsync()).Drivers.Single(d => d.DriverId == "bernd");
        Assert.Equal(("72,0 km/h", "Holz", "Berlin → Hamburg", "300 / 600 L (50 %)"), (shown.SpeedText, shown.CargoText, shown.RouteText, shown.FuelText));

        var delivered = driving with { OdometerKm = 1100, JobDeliveredAtUtcMilliseconds = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        await Client.UploadAsync(token, delivered);
        foreach (string period in new[] { "day", "week", "month" })
        {
            PortalTripResponse trip = Assert.Single(await Client.GetDriverTripsAsync(token, period), t => t.Cargo == "Holz");
            Assert.Equal(100, trip.DrivenDistanceKm);
        }

        await Client.ClearCurrentStatusAsync(token);
        shown = (await Client.GetPortalDashboardAsync("day")).Drivers.Single(d => d.DriverId == "bernd");
        Assert.Equal(("—", "Keine aktuellen Auftragsdaten"), (shown.SpeedText, shown.CargoText));
    }

    [Fact]
    public async Task An_unsupported_game_uploads_nothing()
    {
        string token = (await SignInAsync("carla")).AccessToken;

        await Assert.ThrowsAsync<InvalidDataException>(() => Client.UploadAsync(token, Snapshot(speed: 20) with { GameId = 3 }));
        Assert.False((await Client.GetPortalDashboardAsync()).Drivers.Single(d => d.DriverId == "carla").HasTelemetry);
    }

    [Fact]
    public async Task After_signing_out_the_token_is_refused_with_the_servers_detail()
    {
        string token = (await SignInAsync("bernd")).AccessToken;
        await Client.ClearDriverSessionAsync(token);

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => Client.GetDriverTripsAsync(token, "day"));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.Contains("bei /api/v1/driver/trips: Nicht angemeldet oder Anmeldung abgelaufen.", error.Message);
    }

    [Fact]
    public async Task Synced_tachograph_days_reach_the_admin_who_corrects_them_while_a_driver_may_not()
    {
        string driver = (await SignInAsync("bernd")).AccessToken;
        string admin = (await SignInAsync("anna")).AccessToken;
        DateOnly today = TelemetryFormatting.GetBerlinDate(DateTimeOffset.UtcNow);

        await Client.SyncDriverTachographAsync(driver, [new DriverTachographDayRequest(today, 7200, 600, 2700, DateTimeOffset.UtcNow)]);
        Assert.Equal(7200, Assert.Single(await Client.GetDriverTachographAsync(driver), d => d.DutyDate == today).DrivingSeconds);

        await Client.UpdateAdminTachographDayAsync(admin, "bernd", new UpdateAdminTachographDayRequest(today, 3600, 600, 2700));
        AdminDriverTachographDayResponse corrected = Assert.Single(await Client.GetAdminTachographAsync(admin), d => d.DriverId == "bernd" && d.DutyDate == today);
        Assert.Equal((3600d, true), (corrected.DrivingSeconds, corrected.IsManuallyEdited));
        Assert.Contains((await Client.GetAdminDriverReportAsync(admin, "bernd", "month")).TachographDays, d => d.DutyDate == today && d.DrivingSeconds == 3600);

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => Client.GetAdminTachographAsync(driver));
        Assert.EndsWith(": Nur für Administratoren.", error.Message);
    }

    [Fact]
    public async Task The_admin_sets_time_factors_for_all_drivers_and_sets_and_clears_the_webhook()
    {
        string admin = (await SignInAsync("anna")).AccessToken;

        await Client.UpdateTachographTimeFactorsAsync(admin, new UpdateTachographTimeFactorsRequest(2, 1, 1.5));
        Assert.Equal(2, (await Client.GetTachographTimeFactorsAsync((await SignInAsync("bernd")).AccessToken)).DrivingFactor);

        var set = await Client.UpdateTachographWebhookSettingsAsync(admin, new("https://hooks.example/tacho", false, true, true, false, false));
        Assert.True(set.HasWebhookUrl && set.Enabled);
        await Client.UpdateTachographWebhookSettingsAsync(admin, new(null, true, false, false, false, false));
        Assert.False((await Client.GetTachographWebhookSettingsAsync(admin)).HasWebhookUrl);
    }

    [Fact]
    public async Task An_active_convoy_member_takes_the_lead_from_the_saved_leader()
    {
        string admin = (await SignInAsync("anna")).AccessToken;
        string driver = (await SignInAsync("bernd")).AccessToken;

        await Client.SaveConvoyAsync(admin, new UpdateConvoyRequest("anna", "manual", 80, [new("anna", true), new("bernd", true)]));
        ConvoyStateResponse convoy = await Client.GetConvoyAsync(driver);
        Assert.Equal(("anna", 80d, true), (convoy.LeaderDriverId, convoy.EffectiveSpeedLimitKph, convoy.CanTakeLead));

        await Client.TakeOverConvoyLeadershipAsync(driver);
        Assert.Equal("bernd", (await Client.GetConvoyAsync(admin)).LeaderDriverId);
    }

    [Fact]
    public async Task The_admin_renames_a_driver()
    {
        string admin = (await SignInAsync("anna")).AccessToken;

        await Client.UpdateAdminDriverAsync(admin, "carla", new UpdatePortalDriverRequest("Carla Gast-Fahrerin", true));
        Assert.Equal("Carla Gast-Fahrerin", (await Client.GetAdminDriversAsync(admin)).Single(d => d.DriverId == "carla").DisplayName);
    }
}
