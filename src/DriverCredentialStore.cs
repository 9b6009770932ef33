/*
 * Keeps the driver credential across starts in the program's folder under LocalApplicationData.
 * The access token is encrypted for the current Windows user; name and role are stored as they
 * are. A file that cannot be read or decrypted raises IOException, JsonException,
 * InvalidDataException or CryptographicException, which the caller reports.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Quasarel.Telemetry.Agent;

internal static class DriverCredentialStore
{
    /// <summary>
    /// Returns null when no credential is stored.
    /// </summary>
    public static DriverCredential? Load()
    {
        string path = GetPath();
        if (!File.Exists(path))
        {
            return null;
        }

        // Invalid base64 in the token field surfaces as JsonException.
        StoredCredential stored = JsonSerializer.Deserialize<StoredCredential>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Die gespeicherte Kopplung ist leer.");
        if (stored.ProtectedAccessToken is not { Length: > 0 } || string.IsNullOrWhiteSpace(stored.DriverName))
        {
            throw new InvalidDataException("Die gespeicherte Kopplung ist unvollständig.");
        }

        byte[] token = ProtectedData.Unprotect(stored.ProtectedAccessToken, null, DataProtectionScope.CurrentUser);
        return new DriverCredential(Encoding.UTF8.GetString(token), stored.DriverName, stored.RoleName);
    }

    public static void Save(DriverCredential credential)
    {
        string path = GetPath();
        Directory.CreateDirectory(
            Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Der Speicherort der Kopplung ist ungültig."));
        byte[] protectedToken = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(credential.AccessToken), null, DataProtectionScope.CurrentUser);
        File.WriteAllText(path, JsonSerializer.Serialize(
            new StoredCredential(protectedToken, credential.DriverName, credential.RoleName)));
    }

    /// <summary>
    /// A missing file or folder is no error.
    /// </summary>
    public static void Delete()
    {
        string path = GetPath();
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static string GetPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ClientIdentity.AppDataDirectoryName,
            "DriverCredential.json");
    }

    private sealed record StoredCredential(byte[]? ProtectedAccessToken, string? DriverName, string? RoleName);
}
