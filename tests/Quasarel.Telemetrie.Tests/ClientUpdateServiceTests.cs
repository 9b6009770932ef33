using System.IO.Compression;
using Xunit;

namespace Quasarel.Telemetry.Agent.Tests;

/// <summary>
/// The update service against the stand-in portal, which holds version 1.1.0 while this build is 1.0.0.
/// </summary>
public class ClientUpdateServiceTests
{
    private readonly ClientUpdateService _service = new();

    [Fact]
    public async Task A_newer_version_is_downloaded_verified_and_extracted_with_its_installer()
    {
        UpdateCheckResult check = await _service.CheckForUpdatesAsync();
        UpdateManifest manifest = Assert.IsType<UpdateManifest>(check.Update);
        var percents = new List<int>();

        string package = await _service.DownloadAndVerifyAsync(manifest, new SynchronousProgress(percents.Add));
        string installer = _service.ExtractInstaller(package, manifest.Version);

        Assert.Equal("1.1.0", manifest.Version);
        Assert.Equal(100, percents.Last());
        Assert.True(File.Exists(Path.Combine(installer, "UpdateAndInstall.ps1")));
    }

    [Fact]
    public async Task A_package_whose_hash_differs_from_the_manifest_is_deleted_and_rejected()
    {
        UpdateManifest manifest = (await _service.CheckForUpdatesAsync()).Update! with { Version = "1.1.0-falsch", Sha256 = new string('0', 64) };

        await Assert.ThrowsAsync<InvalidDataException>(() => _service.DownloadAndVerifyAsync(manifest, new SynchronousProgress(_ => { })));
        Assert.False(File.Exists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ClientIdentity.UpdateDirectoryName, "Update-1.1.0-falsch.zip")));
    }

    [Fact]
    public void A_package_without_UpdateAndInstall_ps1_is_rejected()
    {
        string archive = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Update-9.zip");
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            zip.CreateEntry("Liesmich.txt");

        Assert.Throws<InvalidDataException>(() => _service.ExtractInstaller(archive, "9"));
    }

    private sealed class SynchronousProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
