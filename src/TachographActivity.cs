/*
 * Four tachograph activities with explicit numeric values zero through three.
 */
namespace Quasarel.Telemetry.Agent;

internal enum TachographActivity
{
    Inactive = 0,
    Driving = 1,
    Availability = 2,
    Break = 3
}
