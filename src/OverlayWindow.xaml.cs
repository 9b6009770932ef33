/*
 * Small always-on-top overlay: speed, cruise control and the navigation figures that
 * TelemetryFormatting offers, or a plain "no data" line; placed at a corner or the bottom centre
 * of the work area.
 */
using System.Windows;

namespace Quasarel.Telemetry.Agent;

public partial class OverlayWindow : Window
{
    private const double EdgeDistance = 16;
    private OverlayPosition _position;

    public OverlayWindow()
    {
        InitializeComponent();
        // The size is known only after layout, so every size change places the window again.
        SizeChanged += (_, _) => ApplyPosition();
        UpdateSnapshot(null);
    }

    internal void UpdateSnapshot(Ets2TelemetrySnapshot? snapshot)
    {
        if (snapshot is not { } value)
        {
            SpeedText.Text = "Keine Telemetriedaten";
            CruiseControlText.Text = NavigationDistanceText.Text = RemainingTimeText.Text = EstimatedArrivalText.Text = string.Empty;
            return;
        }

        var hasNavigationTime = TelemetryFormatting.HasNavigationTime(value.NavigationTimeSeconds);
        SpeedText.Text = $"{value.SpeedMetersPerSecond * 3.6:F0} km/h";
        CruiseControlText.Text = TelemetryFormatting.FormatCruiseControl(value.CruiseControlMetersPerSecond);
        NavigationDistanceText.Text = "Ziel: " + TelemetryFormatting.FormatNavigationDistance(value.NavigationDistanceMeters);
        RemainingTimeText.Text = hasNavigationTime ? "Restzeit: " + TelemetryFormatting.FormatRemainingTime(value.NavigationTimeSeconds) : string.Empty;
        EstimatedArrivalText.Text = hasNavigationTime ? "Ankunft: " + TelemetryFormatting.FormatEstimatedArrival(value.NavigationTimeSeconds) : string.Empty;
    }

    internal void SetPosition(OverlayPosition position)
    {
        _position = position;
        ApplyPosition();
    }

    private void ApplyPosition()
    {
        Rect workArea = SystemParameters.WorkArea;
        Left = _position switch
        {
            OverlayPosition.TopLeft or OverlayPosition.BottomLeft => workArea.Left + EdgeDistance,
            OverlayPosition.TopRight or OverlayPosition.BottomRight => workArea.Right - ActualWidth - EdgeDistance,
            _ => workArea.Left + (workArea.Width - ActualWidth) / 2
        };
        Top = _position is OverlayPosition.TopLeft or OverlayPosition.TopRight
            ? workArea.Top + EdgeDistance
            : workArea.Bottom - ActualHeight - EdgeDistance;
    }
}
