/*
 * Copies one consistent telemetry snapshot out of a named shared-memory region that it opens
 * read-only. A sequence counter at the front of the region guards the copy. Read checks the
 * counter and copies the fixed-size header plus ten fixed-width text fields into a private buffer.
 * It then checks the counter again, and only then decodes the header struct and the UTF-8 strings
 * into a snapshot. Up to five attempts are made before it reports that the data is being updated.
 */
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;

namespace Quasarel.Telemetry.Agent;

public sealed class Ets2TelemetryReader
{
    /// <summary>
    /// Agrees with the v11 suffix of MappingName.
    /// </summary>
    internal const uint ProtocolVersion = 11;
    private const string MappingName = @"Local\QuasarelFirmenTool.Telemetry.v11";
    private const int TextFieldSize = 128;
    private const int SequenceSize = sizeof(int);
    private static readonly int HeaderSize = Marshal.SizeOf<Ets2TelemetryHeader>();
    /// <summary>
    /// The region holds a 4-byte counter at offset 0, then the header, then ten 128-byte text
    /// fields, so SnapshotSize is HeaderSize plus 1280 bytes.
    /// </summary>
    private static readonly int SnapshotSize = HeaderSize + TextFieldSize * 10;

    public TelemetryReadResult Read()
    {
        MemoryMappedFile mapping;
        try
        {
            mapping = MemoryMappedFile.OpenExisting(MappingName, MemoryMappedFileRights.Read);
        }
        catch (FileNotFoundException)
        {
            // A missing mapping yields neither a snapshot nor an error, which keeps absent data
            // apart from a real failure.
            return new TelemetryReadResult(Snapshot: null, Error: null);
        }
        catch (UnauthorizedAccessException exception)
        {
            // When access is denied, the exception's own message is passed on as the error.
            return new TelemetryReadResult(Snapshot: null, exception.Message);
        }

        using (mapping)
        using (var view = mapping.CreateViewAccessor(0, SequenceSize + SnapshotSize, MemoryMappedFileAccess.Read))
        {
            // The buffer is reused across attempts, and each complete copy overwrites all of it.
            var buffer = new byte[SnapshotSize];
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var sequenceBefore = view.ReadInt32(0);
                // The code treats an odd counter as a write in progress, so it yields the thread
                // and spends this attempt without copying.
                if ((sequenceBefore & 1) != 0)
                {
                    Thread.Yield();
                    continue;
                }

                // The barriers stop the payload copy from being reordered before the first counter
                // read or after the second.
                Thread.MemoryBarrier();
                // A short copy is treated as a truncated message and ends the read at once, with
                // no retry.
                if (view.ReadArray(SequenceSize, buffer, 0, buffer.Length) != buffer.Length)
                    return new TelemetryReadResult(Snapshot: null, "Die Telemetrie-Nachricht ist unvollständig.");

                Thread.MemoryBarrier();
                var sequenceAfter = view.ReadInt32(0);
                // A changed or odd counter means the region was written during the copy, so the
                // buffer may mix old and new bytes and is discarded.
                if (sequenceBefore != sequenceAfter || (sequenceAfter & 1) != 0)
                    continue;

                // Decoding uses only the private buffer after both checks, so every field comes
                // from the same write.
                var header = MemoryMarshal.Read<Ets2TelemetryHeader>(buffer);
                // A zero HasExpectedIncome turns the income into null whatever ExpectedIncome
                // holds, and text field i is read at HeaderSize + 128·i for i from 0 to 9.
                return new TelemetryReadResult(new Ets2TelemetrySnapshot(
                    header.ProtocolVersion,
                    header.GameId,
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
                    header.JobDeliveredAtUtcMilliseconds,
                    header.BusStopsRemaining,
                    header.HasExpectedIncome == 0 ? null : header.ExpectedIncome,
                    header.LeftBlinker,
                    header.RightBlinker,
                    header.ParkingLights,
                    header.LowBeamLights,
                    header.HighBeamLights,
                    header.BeaconLight,
                    header.BrakeLight,
                    header.ReverseLight,
                    header.WearEngine,
                    header.WearTransmission,
                    header.WearCabin,
                    header.WearChassis,
                    header.WearWheels,
                    ReadUtf8(buffer, HeaderSize),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 2),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 3),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 4),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 5),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 6),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 7),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 8),
                    ReadUtf8(buffer, HeaderSize + TextFieldSize * 9)),
                    Error: null);
            }
        }

        // This is reached only after five attempts that each found an odd or changing counter.
        return new TelemetryReadResult(Snapshot: null, "Die Telemetrie wird gerade aktualisiert.");
    }

    private static string ReadUtf8(byte[] bytes, int offset)
    {
        // The search for a zero byte is limited to this one 128-byte field, so it never runs into
        // the next field.
        var terminator = Array.IndexOf(bytes, (byte)0, offset, TextFieldSize);
        // A zero at offset+5 gives length 5, a zero at offset gives an empty string, and no zero
        // decodes all 128 bytes.
        var length = terminator < 0 ? TextFieldSize : terminator - offset;
        return Encoding.UTF8.GetString(bytes, offset, length);
    }
}
