using Xunit;
using static Quasarel.Telemetry.Agent.Tests.TestEnvironment;

namespace Quasarel.Telemetry.Agent.Tests;

public class TachographTrackerTests
{
    // Tuesday, 10 March 2026, 09:00 in Berlin (winter time, UTC+1).
    private static readonly DateTimeOffset Start = new(2026, 3, 10, 8, 0, 0, TimeSpan.Zero);

    public TachographTrackerTests() => File.Delete(DataPath("Tachograph.json"));

    private static TachographTracker NewTrackerWithUnitFactors()
    {
        var tracker = new TachographTracker();
        tracker.SetTimeFactors(1, 1, 1, Start);
        return tracker;
    }

    [Fact]
    public void Snapshots_credit_driving_availability_and_break_with_the_default_factors()
    {
        var tracker = new TachographTracker();
        tracker.Update(Snapshot(speed: 20), Start);
        tracker.Update(Snapshot(speed: 20), Start.AddHours(1));
        tracker.Update(Snapshot(engine: 1), Start.AddHours(2));
        tracker.Update(Snapshot(engine: 0), Start.AddHours(2.5));
        tracker.Update(Snapshot(engine: 0), Start.AddHours(2.5).AddMinutes(10));

        var day = tracker.Status.CurrentDay;
        Assert.Equal(new DateOnly(2026, 3, 10), day.DutyDate);
        Assert.Equal(2 * 3600 * 1.25, day.DrivingSeconds, 3);
        Assert.Equal(1800, day.AvailabilitySeconds, 3);
        Assert.Equal(600 * 1.75, day.BreakSeconds, 3);
        Assert.Equal(TachographActivity.Break, tracker.Status.Activity);
    }

    [Fact]
    public void Time_factors_scale_later_time_only_and_must_lie_between_a_quarter_and_four()
    {
        var tracker = NewTrackerWithUnitFactors();
        tracker.Update(Snapshot(speed: 20), Start);
        tracker.Update(Snapshot(speed: 20), Start.AddHours(1));
        tracker.SetTimeFactors(2, 1, 1, Start.AddHours(1));
        tracker.Update(Snapshot(speed: 20), Start.AddHours(1.5));

        Assert.Equal(3600 + 3600, tracker.Status.CurrentDay.DrivingSeconds, 3);
        Assert.Throws<ArgumentOutOfRangeException>(() => tracker.SetTimeFactors(2, 1, 4.5, Start.AddHours(2)));
        Assert.Equal(2, tracker.Status.TimeFactors.DrivingFactor);
    }

    [Fact]
    public void A_full_45_minute_break_restores_the_four_and_a_half_hours()
    {
        var tracker = NewTrackerWithUnitFactors();
        tracker.Update(Snapshot(speed: 20), Start);
        tracker.Update(Snapshot(engine: 0), Start.AddHours(4));
        Assert.Equal(1800, tracker.Status.NextBreakInSeconds, 3);

        tracker.Update(Snapshot(speed: 20), Start.AddHours(4).AddMinutes(45));
        Assert.Equal(4.5 * 3600, tracker.Status.NextBreakInSeconds, 3);
        Assert.Equal(2700, tracker.Status.NextBreakRequiredSeconds, 3);
    }

    [Fact]
    public void A_split_break_counts_15_then_30_minutes_and_ignores_shorter_stops()
    {
        var tracker = NewTrackerWithUnitFactors();
        var now = Start;
        tracker.Update(Snapshot(speed: 20), now);
        void Then(Ets2TelemetrySnapshot snapshot, int minutes) => tracker.Update(snapshot, now = now.AddMinutes(minutes));

        Then(Snapshot(engine: 0), 180);
        Then(Snapshot(speed: 20), 10);
        Assert.Equal(2700, tracker.Status.NextBreakRequiredSeconds, 3);

        Then(Snapshot(engine: 0), 30);
        Then(Snapshot(speed: 20), 15);
        Assert.Equal(1800, tracker.Status.NextBreakRequiredSeconds, 3);
        Assert.Equal(4.5 * 3600 - 210 * 60, tracker.Status.NextBreakInSeconds, 3);

        // The second part runs 40 minutes; what passes the 30 it needs starts no new first part.
        Then(Snapshot(engine: 0), 10);
        Then(Snapshot(engine: 0), 30);
        Then(Snapshot(speed: 20), 10);
        Assert.Equal(4.5 * 3600, tracker.Status.NextBreakInSeconds, 3);
        Assert.Equal(2700, tracker.Status.NextBreakRequiredSeconds, 3);
    }

    [Fact]
    public void Driving_across_Berlin_midnight_is_split_between_the_two_duty_days()
    {
        var tracker = NewTrackerWithUnitFactors();
        var beforeMidnight = new DateTimeOffset(2026, 3, 10, 22, 30, 0, TimeSpan.Zero);
        tracker.Update(Snapshot(speed: 20), beforeMidnight);
        tracker.Update(Snapshot(speed: 20), beforeMidnight.AddHours(1));

        var days = tracker.GetSyncRecords();
        Assert.Equal([new DateOnly(2026, 3, 10), new DateOnly(2026, 3, 11)], days.Select(d => d.DutyDate));
        Assert.All(days, day => Assert.Equal(1800, day.DrivingSeconds, 3));
        Assert.Equal(4.5 * 3600 - 3600, tracker.Status.NextBreakInSeconds, 3);
    }

    [Fact]
    public void Work_or_break_can_be_chosen_only_while_a_game_runs_and_the_truck_stands()
    {
        var tracker = NewTrackerWithUnitFactors();
        Assert.Throws<InvalidOperationException>(() => tracker.SetManualStationaryActivity(TachographActivity.Break, Start));

        tracker.Update(Snapshot(speed: 20), Start);
        Assert.Throws<InvalidOperationException>(() => tracker.SetManualStationaryActivity(TachographActivity.Break, Start));

        tracker.Update(Snapshot(engine: 1), Start.AddHours(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => tracker.SetManualStationaryActivity(TachographActivity.Driving, Start.AddHours(1)));
        tracker.SetManualStationaryActivity(TachographActivity.Break, Start.AddHours(1));
        tracker.Update(Snapshot(engine: 1), Start.AddHours(1.5));
        Assert.Equal(TachographActivity.Break, tracker.Status.Activity);
        Assert.Equal(1800, tracker.Status.CurrentDay.BreakSeconds, 3);

        tracker.SetManualStationaryActivity(null, Start.AddHours(1.5));
        Assert.Equal(TachographActivity.Availability, tracker.Status.Activity);
    }

    [Fact]
    public void A_saved_state_is_loaded_again_and_a_break_running_at_exit_is_completed_offline()
    {
        var tracker = NewTrackerWithUnitFactors();
        tracker.Update(Snapshot(speed: 20), Start);
        tracker.Update(Snapshot(engine: 0), Start.AddHours(1));
        tracker.Update(Snapshot(engine: 0), Start.AddHours(1).AddMinutes(5));

        var restarted = new TachographTracker();
        restarted.Update(Snapshot(engine: 0), Start.AddHours(3));

        var day = restarted.Status.CurrentDay;
        Assert.Equal(3600, day.DrivingSeconds, 3);
        Assert.Equal(2700, day.BreakSeconds, 3);
        Assert.Equal(4.5 * 3600, restarted.Status.NextBreakInSeconds, 3);
        Assert.Equal(1, restarted.Status.TimeFactors.BreakFactor);
    }

    [Fact]
    public void A_break_past_15_minutes_at_exit_is_counted_once_when_completed_offline()
    {
        var tracker = NewTrackerWithUnitFactors();
        tracker.Update(Snapshot(speed: 20), Start);
        tracker.Update(Snapshot(engine: 0), Start.AddHours(1));
        tracker.Update(Snapshot(engine: 0), Start.AddHours(1).AddMinutes(20));

        var restarted = new TachographTracker();
        restarted.Update(Snapshot(engine: 0), Start.AddHours(3));

        Assert.Equal(2700, restarted.Status.CurrentDay.BreakSeconds, 3);
        Assert.Equal(4.5 * 3600, restarted.Status.NextBreakInSeconds, 3);
    }
}
