/*
 * Stand-in for the game's telemetry plug-in (Windows only, like the reader): publishes the
 * shared-memory region that Ets2TelemetryReader opens, in the same layout (sequence counter,
 * Ets2TelemetryHeader, ten 128-byte UTF-8 fields), and refreshes it every 250 ms from the values
 * given on the command line until Ctrl+C.
 *
 * dotnet run --project stubs/TelemetryWriter -- --game ets2 --speed 80 --cargo Holz --from Berlin --to Hamburg
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using Quasarel.Telemetry.Agent;

const string MappingName = @"Local\QuasarelFirmenTool.Telemetry.v11";
const int TextFieldSize = 128;
string[] textFields = ["cargo", "from", "to", "source-company", "destination-company", "brand", "truck", "next-stop", "country", "plate"];

var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    values[args[i].TrimStart('-')] = args[i + 1];
}

float Number(string name, float fallback) =>
    values.TryGetValue(name, out var text) && float.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : fallback;

var headerSize = Marshal.SizeOf<Ets2TelemetryHeader>();
var buffer = new byte[headerSize + TextFieldSize * textFields.Length];
for (var i = 0; i < textFields.Length; i++)
{
    var bytes = Encoding.UTF8.GetBytes(values.GetValueOrDefault(textFields[i], ""));
    bytes.AsSpan(0, Math.Min(bytes.Length, TextFieldSize - 1)).CopyTo(buffer.AsSpan(headerSize + TextFieldSize * i));
}

var cargo = values.GetValueOrDefault("cargo", "");
var speedKph = Number("speed", 0);
var header = new Ets2TelemetryHeader
{
    ProtocolVersion = 11,
    GameId = values.GetValueOrDefault("game", "ets2") == "ats" ? 2u : 1u,
    GameRunning = 1,
    Paused = Number("paused", 0) != 0 ? 1 : 0,
    SpeedMetersPerSecond = speedKph / 3.6f,
    EngineRpm = speedKph > 0 ? 1200 : 650,
    Gear = speedKph > 0 ? 8 : 0,
    CruiseControlMetersPerSecond = Number("cruise", 0) / 3.6f,
    FuelLiters = Number("fuel", 400),
    FuelCapacityLiters = Number("fuel-capacity", 800),
    SpeedLimitMetersPerSecond = Number("limit", 80) / 3.6f,
    EngineEnabled = 1,
    GameTimeMinutes = (uint)Number("game-minutes", 600),
    JobActive = cargo.Length > 0 ? 1 : 0,
    CargoLoaded = cargo.Length > 0 ? 1 : 0,
    CargoMassKg = Number("mass", cargo.Length > 0 ? 12000 : 0),
    PlannedDistanceKm = (uint)Number("planned-km", 0),
    NavigationDistanceMeters = Number("nav-km", 0) * 1000,
    NavigationTimeSeconds = Number("nav-min", 0) * 60,
    OdometerKm = Number("odometer", 100000),
    HasWorldPosition = 1,
    // A float would round epoch milliseconds by minutes, so the delivery time is parsed whole.
    JobDeliveredAtUtcMilliseconds = ulong.TryParse(values.GetValueOrDefault("delivered-at"), out var deliveredAt) ? deliveredAt : 0,
};

using var mapping = MemoryMappedFile.CreateOrOpen(MappingName, sizeof(int) + buffer.Length);
using var view = mapping.CreateViewAccessor();
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
Console.WriteLine($"Schreibe {MappingName} ({headerSize} + {TextFieldSize * textFields.Length} Bytes), Strg+C beendet.");

var sequence = 0;
while (!stop.IsCancellationRequested)
{
    var speed = header.SpeedMetersPerSecond;
    header.UpdatedAtMilliseconds = (ulong)Environment.TickCount64;
    header.OdometerKm += speed * 0.25f / 1000;
    header.WorldPositionX += speed * 0.25;
    MemoryMarshal.Write(buffer, in header);

    // Odd while writing, even when the copy is whole: the reader retries on an odd or changed counter.
    view.Write(0, ++sequence);
    view.WriteArray(sizeof(int), buffer, 0, buffer.Length);
    view.Write(0, ++sequence);

    try { await Task.Delay(250, stop.Token); } catch (OperationCanceledException) { }
}
