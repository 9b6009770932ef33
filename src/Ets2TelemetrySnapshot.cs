/*
 * Holds one reading as positional values in a single readonly record struct, with no logic beyond
 * the members a record struct gets from the language.
 */
namespace Quasarel.Telemetry.Agent;

/// <summary>
/// Each parameter becomes a get-only property, so a reading can't change after construction;
/// with-expressions make altered copies, and equality compares every member. ExpectedIncome is
/// nullable, so null stays distinct from zero. A default instance has zero numbers and null strings
/// despite the non-nullable string annotations.
/// </summary>
public readonly record struct Ets2TelemetrySnapshot(
    uint ProtocolVersion,
    uint GameId,
    int GameRunning,
    int Paused,
    float SpeedMetersPerSecond,
    float EngineRpm,
    int Gear,
    float CruiseControlMetersPerSecond,
    float FuelLiters,
    float SpeedLimitMetersPerSecond,
    int EngineEnabled,
    uint GameTimeMinutes,
    ulong UpdatedAtMilliseconds,
    int JobActive,
    int CargoLoaded,
    float CargoMassKg,
    uint PlannedDistanceKm,
    float NavigationDistanceMeters,
    float NavigationTimeSeconds,
    float OdometerKm,
    int HasWorldPosition,
    double WorldPositionX,
    double WorldPositionY,
    double WorldPositionZ,
    float FuelCapacityLiters,
    ulong JobDeliveredAtUtcMilliseconds,
    uint BusStopsRemaining,
    ulong? ExpectedIncome,
    int LeftBlinker,
    int RightBlinker,
    int ParkingLights,
    int LowBeamLights,
    int HighBeamLights,
    int BeaconLight,
    int BrakeLight,
    int ReverseLight,
    float WearEngine,
    float WearTransmission,
    float WearCabin,
    float WearChassis,
    float WearWheels,
    string Cargo,
    string SourceCity,
    string DestinationCity,
    string SourceCompany,
    string DestinationCompany,
    string TruckBrand,
    string TruckName,
    string NextBusStop,
    string TruckCountry,
    string TruckPlate);
