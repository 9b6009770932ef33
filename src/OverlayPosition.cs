/*
 * Five overlay anchor points, numbered 0 to 4 by declaration order.
 */
namespace Quasarel.Telemetry.Agent;

internal enum OverlayPosition
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    BottomCenter
}
