/*
 * Pairs an optional telemetry snapshot with an optional error message from one read.
 */
namespace Quasarel.Telemetry.Agent;

public readonly record struct TelemetryReadResult(Ets2TelemetrySnapshot? Snapshot, string? Error);
