/*
 * Saves overlay settings as indented JSON in OverlaySettings.json under the local application data
 * folder. Load returns defaults when the file is absent and throws InvalidDataException for null
 * content or an undefined Position; Save creates the folder and then rewrites the whole file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quasarel.Telemetry.Agent;

internal sealed class OverlayPreferences
{
    /// <summary>
    /// The converter writes Position by name, but numeric values are still accepted on read, which
    /// is why Load also checks Enum.IsDefined.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true
    };

    public OverlayPosition Position { get; set; }

    public bool OverlayEnabled { get; set; }

    public bool StartWithWindows { get; set; }

    public bool TelemetrySharingEnabled { get; set; }

    public static OverlayPreferences Load()
    {
        string path = GetSettingsPath();
        if (!File.Exists(path))
        {
            return new OverlayPreferences();
        }

        OverlayPreferences preferences = JsonSerializer.Deserialize<OverlayPreferences>(
                File.ReadAllText(path),
                JsonOptions) ??
            throw new InvalidDataException("Die Overlay-Einstellungen sind leer oder ungültig.");
        // A number outside the enum, such as 99, deserializes without error and is rejected here.
        if (!Enum.IsDefined(preferences.Position))
        {
            throw new InvalidDataException("Die gespeicherte Overlay-Position ist ungültig.");
        }

        return preferences;
    }

    public void Save()
    {
        string path = GetSettingsPath();
        Directory.CreateDirectory(
            Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Der Speicherort der Overlay-Einstellungen ist ungültig."));
        // Serializes every public property, not only Position, replacing the file's previous
        // contents.
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }

    private static string GetSettingsPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ClientIdentity.AppDataDirectoryName,
            "OverlaySettings.json");
    }
}
