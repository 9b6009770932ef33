/*
 * Fixed-layout value type holding truck, job, light and wear readings; sequential layout keeps
 * fields in declaration order so each lands at a predictable byte offset within a matching native
 * block.
 */
using System.Runtime.InteropServices;

namespace Quasarel.Telemetry.Agent;

/// <summary>
/// Pack = 4 puts 8-byte fields on 4-byte boundaries, so JobDeliveredAtUtcMilliseconds sits at
/// offset 116 rather than the 120 default alignment gives; reordering fields or changing Pack
/// shifts every later offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct Ets2TelemetryHeader
{
    public uint ProtocolVersion;
    public uint GameId;
    public int GameRunning;
    public int Paused;
    public float SpeedMetersPerSecond;
    public float EngineRpm;
    public int Gear;
    public float CruiseControlMetersPerSecond;
    public float FuelLiters;
    public float SpeedLimitMetersPerSecond;
    public int EngineEnabled;
    public uint GameTimeMinutes;
    public ulong UpdatedAtMilliseconds;
    public int JobActive;
    public int CargoLoaded;
    public float CargoMassKg;
    public uint PlannedDistanceKm;
    public float NavigationDistanceMeters;
    public float NavigationTimeSeconds;
    public float OdometerKm;
    public int HasWorldPosition;
    public double WorldPositionX;
    public double WorldPositionY;
    public double WorldPositionZ;
    public float FuelCapacityLiters;
    public ulong JobDeliveredAtUtcMilliseconds;
    public uint BusStopsRemaining;
    public int HasExpectedIncome;
    public ulong ExpectedIncome;
    public int LeftBlinker;
    public int RightBlinker;
    public int ParkingLights;
    public int LowBeamLights;
    public int HighBeamLights;
    public int BeaconLight;
    public int BrakeLight;
    public int ReverseLight;
    public float WearEngine;
    public float WearTransmission;
    public float WearCabin;
    public float WearChassis;
    public float WearWheels;
}
