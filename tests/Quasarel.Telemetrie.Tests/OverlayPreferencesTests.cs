using Xunit;
using static Quasarel.Telemetry.Agent.Tests.TestEnvironment;

namespace Quasarel.Telemetry.Agent.Tests;

public class OverlayPreferencesTests
{
    [Fact]
    public void Saved_flags_and_position_come_back()
    {
        new OverlayPreferences { Position = OverlayPosition.BottomCenter, OverlayEnabled = true, TelemetrySharingEnabled = true }.Save();

        OverlayPreferences loaded = OverlayPreferences.Load();

        Assert.Equal((OverlayPosition.BottomCenter, true, false, true),
            (loaded.Position, loaded.OverlayEnabled, loaded.StartWithWindows, loaded.TelemetrySharingEnabled));
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{ \"Position\": 42 }")]
    public void A_file_that_is_empty_or_names_no_known_position_is_rejected(string json)
    {
        File.WriteAllText(DataPath("OverlaySettings.json"), json);

        Assert.Throws<InvalidDataException>(OverlayPreferences.Load);
    }
}
