using System.Globalization;
using Xunit;

namespace Quasarel.Telemetry.Agent.Tests;

/// <summary>
/// The texts that the overlay, the driver list and the trip log show.
/// </summary>
public class DisplayRuleTests
{
    public DisplayRuleTests() => CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");

    [Fact]
    public void Navigation_values_round_as_shown_and_absent_values_give_placeholders()
    {
        Assert.Equal(("12,3 km", "Tempomat: 90 km/h", "1 Std. 01 Min.", "00:59"), (
            TelemetryFormatting.FormatNavigationDistance(12_345),
            TelemetryFormatting.FormatCruiseControl(25),
            TelemetryFormatting.FormatRemainingTime(3601),
            TelemetryFormatting.FormatTachographDuration(3599)));
        Assert.Equal(("--", "Tempomat: Aus", "--", "--", "00:00"), (
            TelemetryFormatting.FormatNavigationDistance(float.NaN),
            TelemetryFormatting.FormatCruiseControl(0),
            TelemetryFormatting.FormatRemainingTime(8 * 24 * 3600),
            TelemetryFormatting.FormatEstimatedArrival(-1),
            TelemetryFormatting.FormatTachographDuration(-60)));
    }

    [Fact]
    public void Berlin_times_follow_summer_time()
    {
        Assert.Equal("10.03.2026 23:30", TelemetryFormatting.FormatBerlinDateTime(new DateTimeOffset(2026, 3, 10, 22, 30, 0, TimeSpan.Zero)));
        Assert.Equal("00:30", TelemetryFormatting.FormatBerlinTime(new DateTimeOffset(2026, 7, 10, 22, 30, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void An_offline_driver_shows_the_last_cargo_and_no_speed()
    {
        var driver = new PortalDriverResponse("bernd", "Bernd Fahrer", "Offline", true, false, null, null, 80, null, true, "Holz",
            "Berlin", null, 3, null, 12.34, 40, null, 300, 0, null, false, null, null, null, null);

        Assert.Equal(("—", "Zuletzt: Holz", "Berlin → ", "Gesamtroute: 12,3 km", "Nicht verfügbar", "Keine aktuellen Telemetriedaten"),
            (driver.SpeedText, driver.CargoText, driver.RouteText, driver.RemainingText, driver.FuelText, driver.UpdatedText));
        Assert.False(driver.HasProgress || driver.HasBusStops);
    }

    [Fact]
    public void A_trip_shows_its_duration_mass_and_placeholders_for_what_is_missing()
    {
        var started = new DateTimeOffset(2026, 3, 10, 8, 0, 0, TimeSpan.Zero);
        var trip = new PortalTripResponse("Bernd Fahrer", "ets2", started, started.AddHours(4.5), "Abgegeben", "Holz", "Berlin", "Hamburg",
            "", "", 18_500, 290, null, null, "", "", "", "", null, 290, 16_200, 88.04, " ");

        Assert.Equal(("4,5 h", "18,5 t", "--", "88,0 km/h", "04:30", "--", "✓ 10.03.2026 13:30"), (trip.DurationText, trip.CargoMassText,
            trip.AverageSpeedText, trip.MaximumSpeedText, trip.DrivingTimeText, trip.TruckCountryText, trip.DeliveryTimestampText));
        Assert.Equal("--", (trip with { EndedUtc = null }).DurationText);
    }
}
