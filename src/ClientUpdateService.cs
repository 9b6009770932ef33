/*
 * Checks the portal's update manifest against the running version, downloads the package into
 * LocalApplicationData with progress in percent, checks its SHA-256 against the manifest and
 * extracts it to a folder that must hold UpdateAndInstall.ps1.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Quasarel.Telemetry.Agent;

/// <summary>
/// CheckForUpdatesAsync returns a manifest only when the portal offers a newer version. That
/// manifest can be passed to DownloadAndVerifyAsync. The package path it returns, together with the
/// manifest's Version, can then be passed to ExtractInstaller, which extracts the package next to
/// the file.
/// </summary>
internal sealed class ClientUpdateService
{
    /// <summary>
    /// The manifest path is relative to the portal; a relative PackageUrl is too.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        BaseAddress = PortalAddress.Resolve("https://portal.example/"),
        Timeout = TimeSpan.FromMinutes(5)
    };

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // GetFromJsonAsync throws HttpRequestException on a non-success status. A body that is
        // literally JSON null deserializes to null and is turned into a JsonException here.
        UpdateManifest manifest = await HttpClient.GetFromJsonAsync<UpdateManifest>("api/v1/client/update", cancellationToken)
            ?? throw new JsonException("Der Server hat kein gültiges Update-Manifest gesendet.");
        if (!Version.TryParse(manifest.Version, out Version? availableVersion))
        {
            throw new InvalidDataException("Die Version im Update-Manifest ist ungültig.");
        }

        Version currentVersion = typeof(ClientUpdateService).Assembly.GetName().Version ?? new Version(0, 0);
        return availableVersion > currentVersion
            ? new UpdateCheckResult(manifest, $"Update {manifest.Version} ist verfügbar.")
            : new UpdateCheckResult(null, $"{ClientIdentity.DisplayName} ist aktuell (Version {currentVersion.ToString(3)}).");
    }

    /// <summary>
    /// Returns the path of the verified package; a package whose hash differs is deleted and
    /// rejected with InvalidDataException.
    /// </summary>
    public async Task<string> DownloadAndVerifyAsync(
        UpdateManifest update,
        IProgress<int> progress,
        CancellationToken cancellationToken = default)
    {
        // The folder is the same on every run, and File.Create truncates. Downloading the same
        // version again overwrites the earlier package.
        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ClientIdentity.UpdateDirectoryName);
        Directory.CreateDirectory(directory);
        string packagePath = Path.Combine(directory, $"Update-{update.Version}.zip");

        using HttpResponseMessage response = await HttpClient.GetAsync(
            new Uri(HttpClient.BaseAddress!, update.PackageUrl),
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // A failed status throws here, before any file is created, so no empty package is left
        // behind.
        response.EnsureSuccessStatusCode();
        // ContentLength is null when the server sends no length. The null comparison below is then
        // false and no progress is reported.
        long? length = response.Content.Headers.ContentLength;
        await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (FileStream target = File.Create(packagePath))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                if (length > 0)
                {
                    // For example, 40,960 of 81,920 bytes received reports 50, and the last chunk
                    // reports 100.
                    progress.Report((int)(received * 100 / length.Value));
                }
            }
        }

        byte[] hash;
        // The hash is read back from disk only after the write stream above is disposed, so every
        // written byte is included.
        await using (FileStream package = File.OpenRead(packagePath))
        {
            hash = await SHA256.HashDataAsync(package, cancellationToken);
        }

        // ToHexString gives uppercase hex, and the case-insensitive comparison also accepts a
        // lowercase manifest hash. A null Sha256 never matches, so the package is deleted.
        if (!string.Equals(Convert.ToHexString(hash), update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(packagePath);
            throw new InvalidDataException("Die Prüfsumme des Update-Pakets stimmt nicht mit dem Manifest überein.");
        }

        return packagePath;
    }

    /// <summary>
    /// Extracts beside the package into a fresh folder named after the version.
    /// </summary>
    public string ExtractInstaller(string archivePath, string version)
    {
        // For example, …\Update-1.4.2.zip with version "1.4.2" extracts to the sibling folder
        // …\Installer-1.4.2.
        string installerDirectory = Path.Combine(
            Path.GetDirectoryName(archivePath) ?? throw new InvalidOperationException("Der Pfad des Update-Pakets ist ungültig."),
            $"Installer-{version}");
        // ExtractToDirectory throws IOException when a file to extract already exists, so a
        // leftover folder from an earlier attempt is removed first.
        if (Directory.Exists(installerDirectory))
        {
            Directory.Delete(installerDirectory, recursive: true);
        }

        ZipFile.ExtractToDirectory(archivePath, installerDirectory);
        // Only the top level of the extracted folder is checked. When the script is missing, the
        // extracted folder stays on disk.
        if (!File.Exists(Path.Combine(installerDirectory, "UpdateAndInstall.ps1")))
        {
            throw new InvalidDataException("Das Update-Paket enthält kein UpdateAndInstall.ps1.");
        }

        return installerDirectory;
    }
}
