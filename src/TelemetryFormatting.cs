/*
 * Turns raw telemetry numbers into German display strings for distance, cruise speed, remaining
 * time and arrival time, plus Berlin-local dates and times and driver-log durations. Distance,
 * cruise speed and the navigation times first reject non-finite or non-positive input and return a
 * placeholder instead.
 */
using System.Globalization;

namespace Quasarel.Telemetry.Agent;

internal static class TelemetryFormatting
{
    /// <summary>
    /// Seven days in seconds (7 × 24 × 3600); any longer navigation time counts as absent.
    /// </summary>
    private const float MaximumNavigationTimeSeconds = 604_800f;
    private static readonly CultureInfo GermanCulture = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// This time zone follows the summer-time switch, so results track CET and CEST.
    /// </summary>
    private static readonly TimeZoneInfo BerlinTimeZone = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");

    public static bool HasNavigationTime(float seconds)
    {
        return float.IsFinite(seconds) && seconds > 0f && seconds <= MaximumNavigationTimeSeconds;
    }

    public static string FormatNavigationDistance(float meters)
    {
        if (!float.IsFinite(meters) || !(meters > 0f))
        {
            return "--";
        }
        return $"{meters / 1000f:F1} km";
    }

    public static string FormatCruiseControl(float metersPerSecond)
    {
        if (!float.IsFinite(metersPerSecond) || !(metersPerSecond > 0f))
        {
            return "Tempomat: Aus";
        }
        // Multiplying by 3.6 converts m/s to km/h, for example 25 m/s becomes "Tempomat: 90 km/h".
        return $"Tempomat: {metersPerSecond * 3.6:F0} km/h";
    }

    public static string FormatRemainingTime(float seconds)
    {
        if (!HasNavigationTime(seconds))
        {
            return "--";
        }
        // Ceiling rounds a partial minute up, so 3601 s becomes 61 minutes and shows "1 Std. 01
        // Min.".
        int totalMinutes = (int)Math.Ceiling(seconds / 60d);
        return $"{totalMinutes / 60} Std. {totalMinutes % 60:D2} Min.";
    }

    public static string FormatEstimatedArrival(float seconds)
    {
        if (!HasNavigationTime(seconds))
        {
            return "--";
        }
        return FormatBerlinTime(DateTimeOffset.UtcNow.AddSeconds(seconds));
    }

    public static string FormatBerlinTime(DateTimeOffset value)
    {
        return TimeZoneInfo.ConvertTime(value, BerlinTimeZone).ToString("HH:mm", GermanCulture);
    }

    public static string FormatBerlinDateTime(DateTimeOffset value)
    {
        return TimeZoneInfo.ConvertTime(value, BerlinTimeZone).ToString("dd.MM.yyyy HH:mm", GermanCulture);
    }

    public static DateOnly GetBerlinDate(DateTimeOffset value)
    {
        DateTimeOffset berlinTime = TimeZoneInfo.ConvertTime(value, BerlinTimeZone);
        // After conversion, DateTime holds Berlin wall-clock time, so the date is the Berlin
        // calendar day.
        return DateOnly.FromDateTime(berlinTime.DateTime);
    }

    public static string FormatTachographDuration(double seconds)
    {
        // Negative input clamps to zero, and flooring drops partial minutes, so 3599 s shows
        // "00:59".
        long totalMinutes = (long)Math.Floor(Math.Max(0d, seconds) / 60d);
        return $"{totalMinutes / 60L:D2}:{totalMinutes % 60L:D2}";
    }
}
