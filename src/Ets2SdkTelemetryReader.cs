/*
 * Reads one telemetry snapshot from a named shared-memory mapping written by another process and
 * turns it into an immutable record. Read opens the mapping read-only and copies the block after a
 * leading sequence counter into a local buffer, retrying while the counter is odd or changes
 * during the copy. The buffer is then decoded as a fixed-size header struct followed by seven
 * 128-byte NUL-terminated UTF-8 text fields. Every outcome is returned as a TelemetryReadResult
 * rather than thrown.
 */
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Quasarel.Telemetry.Agent;

public readonly record struct Ets2TelemetrySnapshot(
    uint ProtocolVersion,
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
    string Cargo,
    string SourceCity,
    string DestinationCity,
    string SourceCompany,
    string DestinationCompany,
    string TruckBrand,
    string TruckName);

/// <summary>
/// Both fields null means the mapping does not exist yet; a non-null Error with a null Snapshot
/// means access was denied, the copy was short, or every retry saw an update in progress.
/// </summary>
public readonly record struct TelemetryReadResult(
    Ets2TelemetrySnapshot? Snapshot,
    string? Error);

public sealed class Ets2TelemetryReader
{
    private const string MappingName = @"Local\QuasarelFirmenTool.Telemetry.v5";
    private const int TextFieldSize = 128;
    private const int SequenceSize = sizeof(int);
    private static readonly int HeaderSize = Marshal.SizeOf<Ets2TelemetryHeader>();
    /// <summary>
    /// The view holds a 4-byte sequence at offset 0, then the header, then the text fields in the
    /// order Cargo, SourceCity, DestinationCity, SourceCompany, DestinationCompany, TruckBrand,
    /// TruckName; for example, a 100-byte header gives 100 + 896 = 996 payload bytes and a
    /// 1000-byte view.
    /// </summary>
    private static readonly int SnapshotSize = HeaderSize + TextFieldSize * 7;

    public TelemetryReadResult Read()
    {
        MemoryMappedFile sharedMemory;

        try
        {
            sharedMemory = MemoryMappedFile.OpenExisting(MappingName, MemoryMappedFileRights.Read);
        }
        catch (FileNotFoundException)
        {
            // A missing mapping is reported as no data rather than as an error.
            return new TelemetryReadResult(null, null);
        }
        catch (UnauthorizedAccessException exception)
        {
            return new TelemetryReadResult(null, exception.Message);
        }

        using (sharedMemory)
        using (MemoryMappedViewAccessor accessor = sharedMemory.CreateViewAccessor(
            0,
            SequenceSize + SnapshotSize,
            MemoryMappedFileAccess.Read))
        {
            byte[] buffer = new byte[SnapshotSize];

            // An odd sequence is treated as a write in progress, so the reader yields and tries
            // again, up to five times in all.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                int firstSequence = accessor.ReadInt32(0);
                if ((firstSequence & 1) != 0)
                {
                    Thread.Yield();
                    continue;
                }

                // The barrier keeps the payload reads from being moved ahead of the first sequence
                // read.
                Thread.MemoryBarrier();

                if (accessor.ReadArray(SequenceSize, buffer, 0, buffer.Length) != buffer.Length)
                {
                    return new TelemetryReadResult(null, "Die Telemetrie-Nachricht ist unvollständig.");
                }

                Thread.MemoryBarrier();
                int secondSequence = accessor.ReadInt32(0);
                // A changed or odd sequence means the copied bytes may mix two updates, so they
                // are discarded and the copy is retried.
                if (firstSequence != secondSequence || (secondSequence & 1) != 0)
                {
                    continue;
                }

                // Reads the header from the start of the buffer; the buffer is always longer than
                // HeaderSize because the text fields follow it.
                Ets2TelemetryHeader header = MemoryMarshal.Read<Ets2TelemetryHeader>(buffer);
                return new TelemetryReadResult(new Ets2TelemetrySnapshot(
                    header.ProtocolVersion,
                    header.GameRunning,
                    header.Paused,
                    header.SpeedMetersPerSecond,
                    header.EngineRpm,
                    header.Gear,
                    header.CruiseControlMetersPerSecond,
                    header.FuelLiters,
                    header.SpeedLimitMetersPerSecond,
                    header.EngineEnabled,
                    header.GameTimeMinutes,
                    header.UpdatedAtMilliseconds,
                    header.JobActive,
                    header.CargoLoaded,
                    header.CargoMassKg,
                    header.PlannedDistanceKm,
                    header.NavigationDistanceMeters,
                    header.NavigationTimeSeconds,
                    header.OdometerKm,
                    header.HasWorldPosition,
                    header.WorldPositionX,
                    header.WorldPositionY,
                    header.WorldPositionZ,
                    header.FuelCapacityLiters,
                    ReadUtf8(buffer, HeaderSize),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 2),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 3),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 4),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 5),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 6)), null);
            }
        }

        // Reached only when all five attempts saw a write in progress or a torn copy.
        return new TelemetryReadResult(null, "Die Telemetrie wird gerade aktualisiert.");
    }

    private static string ReadUtf8(byte[] bytes, int offset)
    {
        // The search stays inside the 128-byte field, so a NUL at offset + 5 gives a length of 5,
        // and a field with no NUL is decoded in full.
        int nulIndex = Array.IndexOf(bytes, (byte)0, offset, TextFieldSize);
        int length = nulIndex < 0 ? TextFieldSize : nulIndex - offset;
        return System.Text.Encoding.UTF8.GetString(bytes, offset, length);
    }
}
